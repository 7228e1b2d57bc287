namespace CoreLib
{
    internal sealed class SymbolProvider
    {
        internal static FunctionSettings RegisterCommand(object reasonEnabled)
        {
            return (FunctionSettings)reasonEnabled;
        }
    }
}
