namespace CoreLib
{
    internal sealed class ConnectionProvider
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(ReferenceContext).TypeHandle;
        }
    }
}
