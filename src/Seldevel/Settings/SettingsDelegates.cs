namespace Seldevel.Settings
{
	/// <summary>
	/// Reads a text resource such as "metaref:name.json". When required is false a missing
	/// resource gives null or an empty string instead of an error.
	/// </summary>
	public delegate string ReadResourceFileDelegate(string resourceName, bool required);

	public delegate void GeneralSettingsChangedHandler(GeneralSettings settings);

	public delegate void DisplaySettingsChangedHandler(DisplaySettings settings);
}
