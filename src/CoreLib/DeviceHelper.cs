namespace CoreLib
{
    internal sealed class DeviceHelper
    {
        internal static PathManager RegisterCommand(object reasonEnabled)
        {
            return (PathManager)reasonEnabled;
        }
    }
}
