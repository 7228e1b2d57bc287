/*
 * Holds one assembly-wide static FormatCompiler, null until some code assigns it.
 */
using Mustache;

namespace CoreLib
{
    internal sealed class MenuItemStream
    {
        internal static FormatCompiler reasonEnabled;
    }
}
