namespace CoreLib
{
    internal sealed class AspectContext
    {
        internal static System.AggregateException RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as System.AggregateException;
        }
    }
}
