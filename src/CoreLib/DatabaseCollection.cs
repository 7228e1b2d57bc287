namespace CoreLib
{
    internal sealed class DatabaseCollection
    {
        internal static bool RegisterCommand(System.TimeSpan reasonEnabled, System.TimeSpan previousAddress)
        {
            return reasonEnabled != previousAddress;
        }
    }
}
