/*
 * Dynamic DNS refresh options. CreateComment passes a bool literal to Setting where the other two
 * pass text.
 */
using Seldevel.Common;

namespace Seldevel.Settings.Server
{
    public class DynamicDnsSettings : SettingsBase
    {
        [Setting("1", ProductOS.NotSpecified, true)]
        public int UpdateMode { get; set; }
        [Setting("5", ProductOS.NotSpecified, true)]
        public double RefreshIntervalMinutes { get; set; }

        [Setting(true, ProductOS.NotSpecified, true)]
        public bool CreateComment { get; set; }

    }
}
