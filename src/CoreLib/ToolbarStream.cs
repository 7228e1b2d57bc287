/*
 * Holds one assembly-wide static HostMaskAlertBinding shared by every caller.
 */
using Seldevel.Alerts;

namespace CoreLib
{
    internal sealed class ToolbarStream
    {
        internal static HostMaskAlertBinding reasonEnabled;
    }
}
