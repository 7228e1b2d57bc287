using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CoreLib {
    /// <summary>
    /// Start: opens the ICMP and ICMPv6 sockets, picks this instance's identifier, builds the
    /// one-byte probes and starts the sender, receivers, reply reader and timeout loop.
    /// </summary>
    public partial class ToolbarDesigner {
        private static int instanceCount;
        public void Start() {
            if (isStarted) return;
            isStarted = true;
            cancellationToken = cancellationTokenSource.Token;
            EnsureWinsockInitialized();
            // Each instance gets its own identifier so two generators in one process never take
            // each other's replies.
            identifier = (UInt16)(Environment.ProcessId + Interlocked.Increment(ref instanceCount));
            ipv4ProbePacket = new PartitionAttribute.TextFileDesigner {
                reasonEnabled = PartitionAttribute.ActionEventArgs.previousAddress, cdm = new byte[1] }.RegisterCommand();
            ipv6ProbePacket = new PartitionAttribute.NodeType {
                reasonEnabled = PartitionAttribute.DeploymentTable.lockCache, cdj = new byte[1] }.RegisterCommand();
            ipv4Socket = ConfigDictionary.PublishImage(icmpSocketType);
            ipv6Socket = ConfigDictionary.CloseNode(ipv6AddressFamily, icmpSocketType, ProtocolType.IcmpV6);
            SupportsIPv4 = (long)ipv4Socket >= 0;
            SupportsIPv6 = (long)ipv6Socket >= 0;
            if (SupportsIPv4) Task.Factory.StartNew(RunIPv4Receiver, TaskCreationOptions.LongRunning);
            if (SupportsIPv6) Task.Factory.StartNew(RunIPv6Receiver, TaskCreationOptions.LongRunning);
            Task.Factory.StartNew(RunSender, TaskCreationOptions.LongRunning);
            Task.Factory.StartNew(ProcessRepliesLoop, TaskCreationOptions.LongRunning);
            Task.Factory.StartNew(TimeoutLoop, TaskCreationOptions.LongRunning);
        }
    }
}
