namespace CoreLib
{
    internal sealed class DatabaseStack
    {
        internal static PartitionInfo RegisterCommand(object reasonEnabled)
        {
            return (PartitionInfo)reasonEnabled;
        }
    }
}
