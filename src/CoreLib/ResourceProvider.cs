/*
 * Holds one assembly-wide static StackTrace array, null until some code assigns it.
 */
using System.Diagnostics;

namespace CoreLib
{
    internal sealed class ResourceProvider
    {
        internal static StackTrace[] reasonEnabled;
    }
}
