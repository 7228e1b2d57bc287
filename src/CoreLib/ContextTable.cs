namespace CoreLib
{
    internal sealed class ContextTable
    {
        internal static void RegisterCommand(ref System.Runtime.CompilerServices.TaskAwaiter<bool[]> reasonEnabled)
        {
            reasonEnabled = default(System.Runtime.CompilerServices.TaskAwaiter<bool[]>);
        }
    }
}
