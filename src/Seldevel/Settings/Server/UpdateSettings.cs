/*
 * Automatic update options. The Setting attributes here take bool and int literals, and
 * DownloadFolder takes an empty string, which SettingStorage.GetDownloadFolder replaces with the
 * temp path.
 */
using NGraphics;
using Seldevel.Common;

namespace Seldevel.Settings.Server
{
    public class UpdateSettings : SettingsBase
    {
        [Setting(false, ProductOS.NotSpecified, true)]
        public bool AutoUpdateEnabled { get; set; }
        [Setting(1, ProductOS.NotSpecified, true)]
        public int CheckEveryDays { get; set; }
        [Setting("", ProductOS.NotSpecified, true)]
        public string DownloadFolder { get; set; }
    }
}
