namespace CoreLib
{
    internal sealed class BuilderResolver
    {
        internal static ClientToken RegisterCommand(object reasonEnabled)
        {
            return (ClientToken)reasonEnabled;
        }
    }
}
