/*
 * Holds one assembly-wide static ScriptException, null until some code assigns it.
 */
using MetaUI;

namespace CoreLib
{
    internal sealed class NodeSettings
    {
        internal static ScriptException reasonEnabled;
    }
}
