/*
 * Applies a canned reply to a packet: an aec of exactly -1 marks the packet as timed out,
 * otherwise its latency comes from aec and its reply address from reasonEnabled.
 */
using System.Net;
using System.Net.Sockets;
using CoreLib;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    public class ConditionHelper
    {
        public IPAddress reasonEnabled;
        public int adz;
        public int previousAddress;
        public int dataMap;
        public bool aea;
        public int[] aeb;
        public float aec;

        public void RegisterCommand(PacketInformation packet)
        {
            if (this.aec == -1f)
            {
                packet.SetDidTimeout();
            }
            else
            {
                packet.SetLatency(this.aec);
                packet.SetReplyAddress(this.reasonEnabled);
            }
        }
    }
}
