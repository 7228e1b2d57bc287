using Newtonsoft.Json;

namespace Seldevel.Settings
{
	/// <summary>
	/// MinimizeToTray has no [Setting] attribute, unlike the fields of GeneralSettings.
	/// </summary>
	public class WindowsSettings : WorkStationSettings
	{
        /// <summary>
        /// Constructor.
        /// </summary>

		public WindowsSettings()
		{
		}

        /// <summary>
        /// Close MagWorkStation will minimize it to tray. Force closing can be done through tray menu).
        /// </summary>

        public bool MinimizeToTray { get; set; }
	}
}
