namespace CoreLib
{
    internal sealed class PageToken
    {
        internal static bool RegisterCommand(System.DateTime reasonEnabled, System.DateTime previousAddress)
        {
            return reasonEnabled != previousAddress;
        }
    }
}
