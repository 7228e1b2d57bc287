namespace CoreLib
{
    internal sealed class BitmapQueue
    {
        internal static string RegisterCommand(string reasonEnabled, string previousAddress)
        {
            return reasonEnabled + previousAddress;
        }
    }
}
