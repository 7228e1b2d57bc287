namespace CoreLib
{
    internal sealed class SymbolSerializer
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(System.Exception).TypeHandle;
        }
    }
}
