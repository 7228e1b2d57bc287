namespace Seldevel.Settings
{
	// Texts of the settings storage (SettingStorage.cs).
	internal static class Resources
	{
		internal static string RESX_CompanionProductLinkNoLongerExists => "The companion product link no longer exists.";
		internal static string RESX_FailedToUnlinkConfig => "Failed to unlink the configuration.";
		// {0} configuration link.
		internal static string RESX_InvalidConfigurationLink => "Invalid configuration link: {0}";
		// {0} link mode.
		internal static string RESX_InvalidMaghubMode => "Invalid hub mode: {0}";
	}

	// Texts of the settings classes (SharedConfiguration.cs), reached through Instance().
	internal sealed class StringResources
	{
		private static readonly StringResources instance = new StringResources();

		internal static StringResources Instance()
		{
			return instance;
		}

		internal string settings_incompat_copycfg => "Cannot copy settings: the configurations are incompatible.";
	}
}
