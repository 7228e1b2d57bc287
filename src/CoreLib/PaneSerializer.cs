/*
 * Holds one assembly-wide static MetaSettings, null until some code assigns it.
 */
using MetaUI;

namespace CoreLib
{
    internal sealed class PaneSerializer
    {
        internal static MetaSettings reasonEnabled;
    }
}
