namespace CoreLib
{
    internal sealed class PackageStream
    {
        internal static DiskStream RegisterCommand(object reasonEnabled)
        {
            return (DiskStream)reasonEnabled;
        }
    }
}
