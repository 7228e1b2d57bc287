namespace CoreLib
{
    internal sealed class AssistantService
    {
        internal static MagHubShared.Messaging.Messages.MagnetoMessages.SetSettingsMessage RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as MagHubShared.Messaging.Messages.MagnetoMessages.SetSettingsMessage;
        }
    }
}
