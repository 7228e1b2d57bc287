using System.Collections.Generic;

namespace CoreLib
{
    internal sealed class ConditionSettings
    {
        internal static void RegisterCommand(ref System.Runtime.CompilerServices.TaskAwaiter<System.Collections.Generic.List<string>> reasonEnabled)
        {
            reasonEnabled = default(System.Runtime.CompilerServices.TaskAwaiter<System.Collections.Generic.List<string>>);
        }
    }
}
