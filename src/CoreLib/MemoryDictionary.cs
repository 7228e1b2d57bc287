namespace CoreLib
{
    internal sealed class MemoryDictionary
    {
        internal static bool RegisterCommand(System.TimeSpan reasonEnabled, System.TimeSpan previousAddress)
        {
            return reasonEnabled > previousAddress;
        }
    }
}
