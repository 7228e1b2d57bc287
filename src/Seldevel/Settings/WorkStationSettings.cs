using System;
using Newtonsoft.Json;
using Seldevel.Settings;

namespace Seldevel.Settings
{
    /// <summary>
    /// HideMaintReminderTill here is a separate value from the one in General, and neither updates
    /// the other.
    /// </summary>
    public class WorkStationSettings : ClientSettings
	{
        /// <summary>
        /// Constructor.
        /// </summary>

		public WorkStationSettings()
		{
		}

        /// <summary>
        /// Launch MagWorkStation on startup.
        /// </summary>

        public bool LaunchOnStartup { get; set; }

        /// <summary>
        /// When reminded of maintenance release, this is the time until which we hide the reminder.
        /// </summary>

        public DateTime HideMaintReminderTill { get; set; }
	}
}
