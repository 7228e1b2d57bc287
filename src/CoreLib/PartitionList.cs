namespace CoreLib
{
    internal sealed class PartitionList
    {
        internal static bool RegisterCommand(decimal reasonEnabled, decimal previousAddress)
        {
            return reasonEnabled >= previousAddress;
        }
    }
}
