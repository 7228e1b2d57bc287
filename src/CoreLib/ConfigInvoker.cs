namespace CoreLib
{
    internal sealed class ConfigInvoker
    {
        internal static void RegisterCommand(ref System.Runtime.CompilerServices.TaskAwaiter<Seldevel.Controller.CollectorStatus> reasonEnabled)
        {
            reasonEnabled = default(System.Runtime.CompilerServices.TaskAwaiter<Seldevel.Controller.CollectorStatus>);
        }
    }
}
