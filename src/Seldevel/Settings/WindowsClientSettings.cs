/*
 * Windows client settings that add nothing beyond ClientSettings.
 */
using Newtonsoft.Json;

namespace Seldevel.Settings
{
	public class WindowsClientSettings : ClientSettings
	{
        /// <summary>
        /// Constructor.
        /// </summary>

		public WindowsClientSettings()
		{
		}     
	}
}
