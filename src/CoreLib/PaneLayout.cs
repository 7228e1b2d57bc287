/*
 * Holds one assembly-wide static RegistryHelper, null until some code assigns it.
 */
namespace CoreLib
{
    internal sealed class PaneLayout
    {
        internal static RegistryHelper reasonEnabled;
    }
}
