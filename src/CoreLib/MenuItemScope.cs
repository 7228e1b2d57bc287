namespace CoreLib
{
    internal sealed class MenuItemScope
    {
        internal static bool RegisterCommand(System.TimeSpan reasonEnabled, System.TimeSpan previousAddress)
        {
            return reasonEnabled == previousAddress;
        }
    }
}
