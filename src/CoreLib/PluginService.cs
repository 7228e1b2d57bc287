/*
 * Holds one assembly-wide static BuilderList, null until some code assigns it.
 */
using Seldevel.Settings;

namespace CoreLib
{
    internal sealed class PluginService
    {
        internal static BuilderList reasonEnabled;
    }
}
