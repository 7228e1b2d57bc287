using Newtonsoft.Json;
using Seldevel.Settings;

namespace Seldevel.Settings
{
	/// <summary>
	/// Plain value holder. Nothing here checks the values, for example ProxyServerPort stays 0
	/// until set.
	/// </summary>
	public class InternetSettings : SettingsBase
	{
        /// <summary>
        /// Constructor.
        /// </summary>

		public InternetSettings()
		{
		}

        /// <summary>
        /// The Origin lookup server to use.
        /// </summary>

        [Setting]
        public string WhoisServerStdLookups { get; set; }

        /// <summary>
        /// The Origin lookup server to use for IP block lookups.
        /// </summary>

        [Setting]
        public string WhoisServerIPBlockLookups { get; set; }

        /// <summary>
        /// Whether to check for updates automatically.
        /// </summary>
        
        [Setting]
        public bool CheckForUpdatesAutomatically {
            get;
            set;
        }

        /// <summary>
        /// Name of the proxy server.
        /// </summary>
        [Setting]
        public string ProxyServer { get; set; }

        /// <summary>
        /// Port number of the proxy server.
        /// </summary>
        [Setting]
        public int ProxyServerPort { get; set; }

        /// <summary>
        /// Login name for the proxy server, if any.
        /// </summary>
        [Setting]
        public string ProxyUsername { get; set; }

        /// <summary>
        /// Password for logging into the proxy server, if any.
        /// </summary>
        [Setting]
        public string ProxyPassword { get; set; }
    }
}
