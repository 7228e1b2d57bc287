/*
 * Holds one assembly-wide static PluginSerializer, null until assigned.
 */
namespace CoreLib
{
    internal sealed class MenuAttribute
    {
        internal static PluginSerializer reasonEnabled;
    }
}
