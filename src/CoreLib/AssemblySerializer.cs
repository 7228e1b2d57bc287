namespace CoreLib
{
    internal sealed class AssemblySerializer
    {
        internal static void RegisterCommand(ref System.Runtime.CompilerServices.TaskAwaiter<string[]> reasonEnabled)
        {
            reasonEnabled = default(System.Runtime.CompilerServices.TaskAwaiter<string[]>);
        }
    }
}
