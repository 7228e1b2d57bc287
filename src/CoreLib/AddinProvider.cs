namespace CoreLib
{
    internal sealed class AddinProvider
    {
        internal static System.TimeSpan RegisterCommand(System.TimeSpan reasonEnabled, System.TimeSpan previousAddress)
        {
            return reasonEnabled + previousAddress;
        }
    }
}
