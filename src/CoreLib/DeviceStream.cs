namespace CoreLib
{
    internal sealed class DeviceStream
    {
        internal static MagHubShared.Messaging.Messages.SentinelMessages.RouteMessageData RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as MagHubShared.Messaging.Messages.SentinelMessages.RouteMessageData;
        }
    }
}
