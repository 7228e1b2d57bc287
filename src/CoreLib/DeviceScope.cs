namespace CoreLib
{
    internal sealed class DeviceScope
    {
        internal static System.UnauthorizedAccessException RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as System.UnauthorizedAccessException;
        }
    }
}
