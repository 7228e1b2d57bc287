namespace CoreLib
{
    internal sealed class DomainLayout
    {
        internal static bool RegisterCommand(string reasonEnabled, string previousAddress)
        {
            return reasonEnabled == previousAddress;
        }
    }
}
