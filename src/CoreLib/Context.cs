namespace CoreLib
{
    internal sealed class Context
    {
        internal static void RegisterCommand(ref System.Runtime.CompilerServices.TaskAwaiter<MagHubShared.EntitledAndRunningSessionsResult> reasonEnabled)
        {
            reasonEnabled = default(System.Runtime.CompilerServices.TaskAwaiter<MagHubShared.EntitledAndRunningSessionsResult>);
        }
    }
}
