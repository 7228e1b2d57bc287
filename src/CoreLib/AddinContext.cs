namespace CoreLib
{
    internal sealed class AddinContext
    {
        internal static DriveQueue RegisterCommand(object reasonEnabled)
        {
            return (DriveQueue)reasonEnabled;
        }
    }
}
