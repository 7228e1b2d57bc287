namespace CoreLib
{
    internal sealed class ContextAttribute
    {
        internal static VectorFactory RegisterCommand(object reasonEnabled)
        {
            return (VectorFactory)reasonEnabled;
        }
    }
}
