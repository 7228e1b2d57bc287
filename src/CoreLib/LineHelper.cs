namespace CoreLib
{
    internal sealed class LineHelper
    {
        internal static System.TimeSpan RegisterCommand(System.TimeSpan reasonEnabled, System.TimeSpan previousAddress)
        {
            return reasonEnabled - previousAddress;
        }
    }
}
