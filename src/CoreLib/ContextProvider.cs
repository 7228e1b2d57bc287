namespace CoreLib
{
    internal sealed class ContextProvider
    {
        internal static System.Action<MagHubShared.Messaging.Messages.SentinelMessages.LndDataMessage> RegisterCommand(object reasonEnabled)
        {
            return (System.Action<MagHubShared.Messaging.Messages.SentinelMessages.LndDataMessage>)reasonEnabled;
        }
    }
}
