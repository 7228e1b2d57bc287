namespace CoreLib
{
    internal sealed class DatabaseSet
    {
        internal static MagHubShared.Messaging.Messages.SentinelMessages.RouteMessageData[] RegisterCommand(int reasonEnabled)
        {
            return new MagHubShared.Messaging.Messages.SentinelMessages.RouteMessageData[reasonEnabled];
        }
    }
}
