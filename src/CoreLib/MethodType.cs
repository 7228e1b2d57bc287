/*
 * Holds one assembly-wide static ReadResourceFileDelegate, null until some code assigns it.
 */
using Seldevel.Settings;

namespace CoreLib
{
    internal sealed class MethodType
    {
        internal static ReadResourceFileDelegate reasonEnabled;
    }
}
