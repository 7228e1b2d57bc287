namespace CoreLib
{
    internal sealed class MemorySettings
    {
        internal static StreamStream RegisterCommand(MenuItemTable reasonEnabled)
        {
            return reasonEnabled;
        }
    }
}
