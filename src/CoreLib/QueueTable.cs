namespace CoreLib
{
    internal sealed class QueueTable
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(string).TypeHandle;
        }
    }
}
