namespace CoreLib
{
    internal sealed class AspectResolver
    {
        internal static System.TimeSpan RegisterCommand(System.DateTime reasonEnabled, System.DateTime previousAddress)
        {
            return reasonEnabled - previousAddress;
        }
    }
}
