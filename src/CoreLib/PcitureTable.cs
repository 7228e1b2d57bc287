namespace CoreLib
{
    internal sealed class PcitureTable
    {
        internal static bool RegisterCommand(System.DateTime reasonEnabled, System.DateTime previousAddress)
        {
            return reasonEnabled >= previousAddress;
        }
    }
}
