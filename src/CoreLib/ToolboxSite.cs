/*
 * Holds one assembly-wide static MagHubConfigUrl value shared by every caller.
 */
using MagHubShared;

namespace CoreLib
{
    internal sealed class ToolboxSite
    {
        internal static MagHubConfigUrl reasonEnabled;
    }
}
