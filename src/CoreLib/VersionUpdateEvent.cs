namespace CoreLib
{
    /// <summary>
    /// Callback receiving a ToolboxQueue, which carries a version string and file bytes.
    /// </summary>
    public delegate void VersionUpdateEvent(ToolboxQueue args);
}
