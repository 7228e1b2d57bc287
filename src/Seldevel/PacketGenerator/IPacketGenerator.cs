namespace Seldevel.PacketGenerator
{
    using System;
    using CoreLib;

    /// <summary>
    /// A probe sender. SendPackets queues probes; each answer (or timeout) comes back through
    /// OnPacketResponse, failures of the sender through ContextException. IsOverScheduled tells
    /// the caller to hold back while too many probes wait.
    /// </summary>
    public interface IPacketGenerator
    {
        event EventHandler<PacketInformation> OnPacketResponse;
        event AspectLayout ContextException;

        decimal PacketsSent { get; set; }
        Action ThreadPrioritySetter { get; set; }
        bool IsOverScheduled { get; }

        void Start();
        void EnsureStarted();
        void Stop();
        void SendPackets(params PacketInformation[] packetRequests);
    }
}
