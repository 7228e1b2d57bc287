namespace CoreLib
{
    internal sealed class AssemblyConverter
    {
        internal static nuint RegisterCommand(MagHubShared.Messaging.Messages.SentinelMessages.LndDeviceData[] reasonEnabled)
        {
            return (nuint)reasonEnabled.Length;
        }
    }
}
