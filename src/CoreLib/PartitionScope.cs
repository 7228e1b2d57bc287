namespace CoreLib
{
    internal sealed class PartitionScope
    {
        internal static bool RegisterCommand(System.Type reasonEnabled, System.Type previousAddress)
        {
            return reasonEnabled != previousAddress;
        }
    }
}
