namespace CoreLib
{
    internal sealed class ImageQueue
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(System.Reflection.TargetInvocationException).TypeHandle;
        }
    }
}
