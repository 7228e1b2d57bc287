/*
 * Holds one assembly-wide static LayoutInfo, null until some code assigns it.
 */
using Seldevel.Settings;

namespace CoreLib
{
    internal sealed class MenuItemDesigner
    {
        internal static LayoutInfo reasonEnabled;
    }
}
