namespace CoreLib
{
    internal sealed class PackageScope
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(System.Uri).TypeHandle;
        }
    }
}
