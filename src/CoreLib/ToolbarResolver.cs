/*
 * Holds one assembly-wide static IComment, null until some code assigns it.
 */
using Seldevel.Model;

namespace CoreLib
{
    internal sealed class ToolbarResolver
    {
        internal static IComment reasonEnabled;
    }
}
