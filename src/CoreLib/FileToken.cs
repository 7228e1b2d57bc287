/*
 * Test generator that sends nothing: SendPackets sets adx and hands each packet to the adu
 * callback. A test answers a packet by calling DetachTreeNode, which raises OnPacketResponse after
 * a brief sleep. DetachActivator blocks until a packet has been sent, and Start, EnsureStarted and
 * Stop do nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    public class FileToken : IPacketGenerator
    {
        public const string reasonEnabled = "UnitTester";
        private decimal packetsSent;
        private Action threadPrioritySetter;
        public DeploymentSite adu;
        public AutoResetEvent adx = new AutoResetEvent(false);
        public TaskCompletionSource<PacketInformation> ady = new TaskCompletionSource<PacketInformation>();

        public decimal PacketsSent
        {
            get { return packetsSent; }
            set { packetsSent = value; }
        }

        public Action ThreadPrioritySetter
        {
            get { return threadPrioritySetter; }
            set { threadPrioritySetter = value; }
        }

        public bool IsOverScheduled { get { return false; } }

        public event EventHandler<PacketInformation> OnPacketResponse;

        public event AspectLayout ContextException;

        public void SendPackets(params PacketInformation[] packets)
        {
            foreach (PacketInformation pr in packets)
            {
                // Set once per packet, but an AutoResetEvent holds at most one signal, so several
                // packets release only one waiting DetachActivator call.
                this.adx.Set();

                if (adu != null)
                {
                    adu(pr);
                }
            }
        }

        public void DetachTreeNode(PacketInformation packet)
        {
            Thread.Sleep(1);
            OnPacketResponse(this, packet);
        }

        public void DetachActivator()
        {
            this.adx.WaitOne();
        }

        public void Start()
        {
        }

        public void EnsureStarted()
        {
        }

        public void Stop()
        {
        }
    }
}
