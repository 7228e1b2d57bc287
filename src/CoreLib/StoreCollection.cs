namespace CoreLib
{
    /// <summary>
    /// Whether the session store also looks for the legacy sessions file (PaneProvider.LoadEmulator).
    /// Nothing sets it, so the legacy file is not read.
    /// </summary>
    internal sealed class StoreCollection
    {
        internal static bool useLegacySessionsFile;
    }

    /// <summary>
    /// A value type that only WindowFactory and BitmapLayout name.
    /// </summary>
    internal struct PathInfo
    {
    }
}
