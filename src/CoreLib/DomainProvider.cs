namespace CoreLib
{
    internal sealed class DomainProvider
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(decimal).TypeHandle;
        }
    }
}
