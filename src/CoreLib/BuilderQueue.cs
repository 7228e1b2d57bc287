namespace CoreLib
{
    internal sealed class BuilderQueue
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(System.AggregateException).TypeHandle;
        }
    }
}
