/*
 * Holds one assembly-wide static PluginManager, null until some code assigns it.
 */
namespace CoreLib
{
    internal sealed class SymbolFactory
    {
        internal static PluginManager reasonEnabled;
    }
}
