namespace CoreLib
{
    internal sealed class AssemblyInvoker
    {
        internal static PartitionResolver RegisterCommand(object reasonEnabled)
        {
            return (PartitionResolver)reasonEnabled;
        }
    }
}
