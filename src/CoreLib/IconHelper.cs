namespace CoreLib
{
    internal sealed class IconHelper
    {
        internal static DiskStream RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as DiskStream;
        }
    }
}
