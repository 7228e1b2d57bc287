namespace CoreLib
{
    internal sealed class BuilderSite
    {
        internal static void RegisterCommand(ref System.Runtime.CompilerServices.TaskAwaiter<QueueStream> reasonEnabled)
        {
            reasonEnabled = default(System.Runtime.CompilerServices.TaskAwaiter<QueueStream>);
        }
    }
}
