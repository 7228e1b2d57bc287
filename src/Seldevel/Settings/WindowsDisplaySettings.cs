/*
 * Windows display settings that pass the base configuration straight to DisplaySettings.
 */
using Newtonsoft.Json;

namespace Seldevel.Settings
{
	public class WindowsDisplaySettings : DisplaySettings
	{
        /// <summary>
        /// Constructor.
        /// </summary>

        public WindowsDisplaySettings(BaseConfiguration baseSettings) : base(baseSettings)
		{
		}        
	}
}
