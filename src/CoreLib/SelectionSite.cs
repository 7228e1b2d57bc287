namespace CoreLib
{
    internal sealed class SelectionSite
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(System.TimeSpan).TypeHandle;
        }
    }
}
