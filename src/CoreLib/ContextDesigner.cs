namespace CoreLib
{
    internal sealed class ContextDesigner
    {
        internal static CommandLoader reasonEnabled;
    }
}
