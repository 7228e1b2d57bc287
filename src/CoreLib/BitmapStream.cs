namespace CoreLib
{
    internal sealed class BitmapStream
    {
        internal static nuint RegisterCommand(Seldevel.Persistence.ISessionSnapshot[] reasonEnabled)
        {
            return (nuint)reasonEnabled.Length;
        }
    }
}
