namespace CoreLib
{
    internal sealed class DirectoryAttribute
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(System.DateTime).TypeHandle;
        }
    }
}
