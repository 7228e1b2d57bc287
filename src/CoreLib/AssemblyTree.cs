namespace CoreLib
{
    internal sealed class AssemblyTree
    {
        internal static ContextManager RegisterCommand(object reasonEnabled)
        {
            return (ContextManager)reasonEnabled;
        }
    }
}
