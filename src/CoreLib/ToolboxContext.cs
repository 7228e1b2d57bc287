/*
 * Holds one assembly-wide static PacketGenInfo value shared by every caller.
 */
using Seldevel.PacketGenerator;
using System.Net.NetworkInformation;

namespace CoreLib
{
    internal sealed class ToolboxContext
    {
        internal static PacketGenInfo reasonEnabled;
    }
}
