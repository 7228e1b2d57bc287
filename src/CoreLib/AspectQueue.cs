using System.Threading.Tasks;

namespace CoreLib
{
    internal sealed class AspectQueue
    {
        internal static void RegisterCommand(ref System.Runtime.CompilerServices.TaskAwaiter<System.Threading.Tasks.Task> reasonEnabled)
        {
            reasonEnabled = default(System.Runtime.CompilerServices.TaskAwaiter<System.Threading.Tasks.Task>);
        }
    }
}
