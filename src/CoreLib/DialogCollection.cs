namespace CoreLib
{
    internal sealed class DialogCollection
    {
        internal static MagHubShared.Messaging.Messages.MagnetoMessages.PauseMessage RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as MagHubShared.Messaging.Messages.MagnetoMessages.PauseMessage;
        }
    }
}
