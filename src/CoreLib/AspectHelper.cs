namespace CoreLib
{
    internal sealed class AspectHelper
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(Seldevel.Utils.Enumeration).TypeHandle;
        }
    }
}
