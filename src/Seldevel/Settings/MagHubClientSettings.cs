using System.Collections.Generic;
using Seldevel.Controller;

namespace Seldevel.Settings
{
	/// <summary>
	/// The cloud client's own settings file, kept by SettingStorage beside the other settings: the
	/// sentinels last fetched from or created on the hub.
	/// </summary>
	public class MagHubClientSettings
	{
		public const string MAGHUB_SETTINGS_FILE = "MagHubClientSettings.json";

		public List<ClientSentinelInfo> SentinelInfos { get; set; } = new List<ClientSentinelInfo>();
	}
}
