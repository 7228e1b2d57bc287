namespace CoreLib
{
    internal sealed class CommandSettings
    {
        internal static SentinelLndDeviceDataReceived RegisterCommand(object reasonEnabled)
        {
            return (SentinelLndDeviceDataReceived)reasonEnabled;
        }
    }
}
