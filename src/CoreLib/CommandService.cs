namespace CoreLib
{
    internal sealed class CommandService
    {
        internal static void RegisterCommand(ref System.Runtime.CompilerServices.TaskAwaiter<MagHubShared.Data_Transfer_Objects.SentinelInfo[]> reasonEnabled)
        {
            reasonEnabled = default(System.Runtime.CompilerServices.TaskAwaiter<MagHubShared.Data_Transfer_Objects.SentinelInfo[]>);
        }
    }
}
