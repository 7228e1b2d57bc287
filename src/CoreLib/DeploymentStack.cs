namespace CoreLib
{
    internal sealed class DeploymentStack
    {
        internal static MagHubShared.Messaging.Messages.SentinelMessages.SampleSetMessageData RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as MagHubShared.Messaging.Messages.SentinelMessages.SampleSetMessageData;
        }
    }
}
