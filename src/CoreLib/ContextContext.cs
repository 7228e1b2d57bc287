using System.Threading.Tasks;

namespace CoreLib
{
    internal sealed class ContextContext
    {
        internal static void RegisterCommand(ref System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Threading.Tasks.Task>.ConfiguredTaskAwaiter reasonEnabled)
        {
            reasonEnabled = default(System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Threading.Tasks.Task>.ConfiguredTaskAwaiter);
        }
    }
}
