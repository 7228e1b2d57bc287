namespace CoreLib
{
    internal sealed class CommandResolver
    {
        internal static CloudConnectConfigChangedEvent RegisterCommand(object reasonEnabled)
        {
            return (CloudConnectConfigChangedEvent)reasonEnabled;
        }
    }
}
