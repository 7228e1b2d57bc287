namespace MetaUI
{
	/// <summary>
	/// Names and paths of the settings the settings page looks up in a MetaSettings tree. A tree
	/// loaded from an object has that object's type name as its root and one node per property, so
	/// the names below are type and property names of ClientSettings, ServerSettings,
	/// ServerConfiguration and CollectorSettings. A plain name is found anywhere below the node it
	/// is looked up from, depth first; in the merged tree the client branch comes first.
	/// </summary>
	public static class Setting
	{
		/// <summary>The configuration list: the client's in the merged tree, the server's in a server tree.</summary>
		public const string Configurations = "Configurations";

		public const string ServerConfigurations = "ServerSettings.Configurations";

		/// <summary>The server settings branch, root of the tree sent back to the server.</summary>
		public const string ServerLayout = "ServerSettings";

		public const string ConfigurationId = "ID";

		public const string ConfigurationName = "Name";

		/// <summary>The ID of a new server configuration, looked up from that configuration's own tree.</summary>
		public const string ServerConfigurationId = "ServerConfiguration.ID";

		public const string SharedSettings = "Shared";

		/// <summary>The engine settings of a server configuration, which hold the packet type.</summary>
		public const string Packets = "Engine";

		public const string PacketName = "PingTypeID";

		/// <summary>The packet generator's own settings, replaced when the packet type changes.</summary>
		public const string PacketTypeLayout = "PacketGenSettings";
	}
}
