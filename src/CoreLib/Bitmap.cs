namespace CoreLib
{
    internal sealed class Bitmap
    {
        internal static nuint RegisterCommand(Seldevel.PacketGenerator.PacketInformation[] reasonEnabled)
        {
            return (nuint)reasonEnabled.Length;
        }
    }
}
