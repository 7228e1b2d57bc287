/*
 * Holds one static System.Threading.Timer shared by every caller in the assembly.
 */
using System.Threading;

namespace CoreLib
{
    internal sealed class SymbolStack
    {
        internal static Timer reasonEnabled;
    }
}
