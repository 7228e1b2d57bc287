namespace CoreLib
{
    internal sealed class SymbolResolver
    {
        internal static bool RegisterCommand(System.Type reasonEnabled, System.Type previousAddress)
        {
            return reasonEnabled == previousAddress;
        }
    }
}
