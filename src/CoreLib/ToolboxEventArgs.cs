/*
 * Holds one assembly-wide static PaneInfo value shared by every caller.
 */
using Seldevel.Settings;
using System.Net.NetworkInformation;

namespace CoreLib
{
    internal sealed class ToolboxEventArgs
    {
        internal static PaneInfo reasonEnabled;
    }
}
