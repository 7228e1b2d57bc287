namespace CoreLib
{
    internal sealed class DeviceHelper
    {
        internal static MagnetoSentinelOnlineStatusChanged RegisterCommand(object reasonEnabled)
        {
            return (MagnetoSentinelOnlineStatusChanged)reasonEnabled;
        }
    }
}
