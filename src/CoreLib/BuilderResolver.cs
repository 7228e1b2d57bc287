namespace CoreLib
{
    internal sealed class BuilderResolver
    {
        internal static CloudConnectMessageEvent RegisterCommand(object reasonEnabled)
        {
            return (CloudConnectMessageEvent)reasonEnabled;
        }
    }
}
