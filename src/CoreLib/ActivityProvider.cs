/*
 * Resets a caller's TaskAwaiter of bool through its ref parameter to its default value, an awaiter
 * that wraps no task.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace CoreLib
{
    internal sealed class ActivityProvider
    {
        internal static void RegisterCommand(ref TaskAwaiter<bool> reasonEnabled)
        {
            reasonEnabled = default(TaskAwaiter<bool>);
        }
    }
}
