namespace CoreLib
{
    internal sealed class AssistantSerializer
    {
        internal static CloudConnectStatusBarEvent RegisterCommand(object reasonEnabled)
        {
            return (CloudConnectStatusBarEvent)reasonEnabled;
        }
    }
}
