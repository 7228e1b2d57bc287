/*
 * Resets a caller's TimeSpan through its ref parameter to the default value, a zero duration.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;

namespace CoreLib
{
    internal sealed class ActivatorTree
    {
        internal static void RegisterCommand(ref TimeSpan reasonEnabled)
        {
            reasonEnabled = default(TimeSpan);
        }
    }
}
