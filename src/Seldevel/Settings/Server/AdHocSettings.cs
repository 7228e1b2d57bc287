/*
 * Ad hoc session options. A Setting attribute attaches a text value to each property, such as "5"
 * for the persistence threshold in minutes.
 */
using Newtonsoft.Json;
using Seldevel.Common;

namespace Seldevel.Settings.Server
{
    public class AdHocSettings : SettingsBase
    {
        [Setting("false", ProductOS.NotSpecified, true)]
        public bool StartNewSessionsAdHocMode { get; set; }
        [Setting("true", ProductOS.NotSpecified, true)]
        public bool PersistAdHocsOverTime { get; set; }
        [Setting("5", ProductOS.NotSpecified, true)]
        public double PersistTimeThresholdMinutes { get; set; }
    }
}
