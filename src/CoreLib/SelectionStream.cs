namespace CoreLib
{
    internal sealed class SelectionStream
    {
        internal static PartitionResolver RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as PartitionResolver;
        }
    }
}
