namespace CoreLib
{
    internal sealed class ComponentSet
    {
        internal static System.Action<MagHubShared.Messaging.Messages.HubMessages.SentinelDeletedMessage> RegisterCommand(object reasonEnabled)
        {
            return (System.Action<MagHubShared.Messaging.Messages.HubMessages.SentinelDeletedMessage>)reasonEnabled;
        }
    }
}
