namespace CoreLib
{
    internal sealed class AddinFactory
    {
        internal static Seldevel.PacketGenerator.PacketInformation[] RegisterCommand(int reasonEnabled)
        {
            return new Seldevel.PacketGenerator.PacketInformation[reasonEnabled];
        }
    }
}
