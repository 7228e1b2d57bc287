namespace CoreLib
{
    internal sealed class SymbolLayout
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(System.Diagnostics.StackTrace).TypeHandle;
        }
    }
}
