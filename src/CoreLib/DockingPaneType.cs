namespace CoreLib
{
    internal sealed class DockingPaneType
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(System.DateTimeOffset).TypeHandle;
        }
    }
}
