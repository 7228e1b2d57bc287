namespace CoreLib
{
    internal sealed class AddinEventArgs
    {
        internal static void RegisterCommand(ref System.Runtime.CompilerServices.TaskAwaiter<System.Net.IPAddress[]> reasonEnabled)
        {
            reasonEnabled = default(System.Runtime.CompilerServices.TaskAwaiter<System.Net.IPAddress[]>);
        }
    }
}
