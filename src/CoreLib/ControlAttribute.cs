namespace CoreLib
{
    internal sealed class ControlAttribute
    {
        internal static DriveQueue RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as DriveQueue;
        }
    }
}
