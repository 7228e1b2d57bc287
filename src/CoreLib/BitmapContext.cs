namespace CoreLib
{
    internal sealed class BitmapContext
    {
        internal static bool RegisterCommand(System.Uri reasonEnabled, System.Uri previousAddress)
        {
            return reasonEnabled != previousAddress;
        }
    }
}
