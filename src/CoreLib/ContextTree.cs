namespace CoreLib
{
    internal sealed class ContextTree
    {
        internal static System.Diagnostics.StackTrace[] RegisterCommand(object reasonEnabled)
        {
            return (System.Diagnostics.StackTrace[])reasonEnabled;
        }
    }
}
