/*
 * Returns the given decimal plus one and leaves the caller's copy unchanged; decimal.MaxValue
 * throws OverflowException.
 */
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;

namespace CoreLib
{
    internal sealed class ActivatorSettings
    {
        internal static decimal RegisterCommand(decimal reasonEnabled)
        {
            return ++reasonEnabled;
        }
    }
}
