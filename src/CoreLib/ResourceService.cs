/*
 * Holds one assembly-wide static MenuType value shared by every caller.
 */
using Seldevel.Settings;

namespace CoreLib
{
    internal sealed class ResourceService
    {
        internal static MenuType reasonEnabled;
    }
}
