namespace CoreLib
{
    internal sealed class BitmapScope
    {
        internal static System.Reflection.TargetInvocationException RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as System.Reflection.TargetInvocationException;
        }
    }
}
