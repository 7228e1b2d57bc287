/*
 * Holds one assembly-wide static MethodInfo, null until some code assigns it.
 */
using System.Reflection;

namespace CoreLib
{
    internal sealed class SymbolSite
    {
        internal static MethodInfo reasonEnabled;
    }
}
