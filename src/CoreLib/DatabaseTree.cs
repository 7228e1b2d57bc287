namespace CoreLib
{
    internal sealed class DatabaseTree
    {
        internal static void RegisterCommand(ref System.Runtime.CompilerServices.TaskAwaiter<byte[]> reasonEnabled)
        {
            reasonEnabled = default(System.Runtime.CompilerServices.TaskAwaiter<byte[]>);
        }
    }
}
