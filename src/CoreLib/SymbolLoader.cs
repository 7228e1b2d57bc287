/*
 * Holds one static CancellationTokenSource shared by every caller in the assembly.
 */
using System.Threading;

namespace CoreLib
{
    internal sealed class SymbolLoader
    {
        internal static CancellationTokenSource reasonEnabled;
    }
}
