namespace CoreLib
{
    internal sealed class ConnectionTable
    {
        internal static DiskSet RegisterCommand(object reasonEnabled)
        {
            return (DiskSet)reasonEnabled;
        }
    }
}
