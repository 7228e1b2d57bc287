/*
 * Sends ICMP packets over IPv4 and IPv6 native sockets and matches each reply back to the request
 * that caused it. Callers queue PacketInformation through SendPackets. A sender loop gives each
 * request a 16-bit sequence number, stores it in pendingPackets, sets the hop limit and socket
 * options, and sends it. Receive loops queue raw datagrams with their arrival time, and
 * ProcessRepliesLoop reads the identifier and sequence from each one to complete the matching
 * request; TimeoutLoop completes requests whose deadline has passed, and both outcomes are raised
 * through OnPacketResponse. Stop completes both queues, cancels, wakes the timeout loop and closes
 * the sockets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Seldevel.PacketGenerator;

namespace CoreLib {
    public partial class ToolbarDesigner : IPacketGenerator {
        public const string reasonEnabled = "IcmpSocketsPInvoke";
        /// <summary>
        /// Command value passed to fcntl by IsSocketValid to ask for a descriptor's flags.
        /// </summary>
        private enum FcntlCommand { GetFileDescriptorFlags = 1 }
        /// <summary>
        /// Error numbers compared with Marshal.GetLastWin32Error after a failed option call; 9 and
        /// 22 trigger recreating the socket.
        /// </summary>
        private enum Errno {
            BadFileDescriptor = 9, // EBADF
            InvalidArgument = 22, // EINVAL
            ResourceUnavailable = 35
        }
        /// <summary>
        /// SetLastError lets IsSocketValid's caller read errno through Marshal after this call.
        /// </summary>
        [DllImport("libc", SetLastError = true, EntryPoint = "fcntl")]
        private static extern int Fcntl(
            IntPtr fileDescriptor, FcntlCommand command);
        private decimal packetsSent;
        private Action threadPrioritySetter;
        /// <summary>
        /// Filled by SendPackets and drained by SendLoop; CompleteAdding in Stop ends that loop
        /// once the queue is empty.
        /// </summary>
        private BlockingCollection<PacketInformation> sendQueue = new
            BlockingCollection<PacketInformation>();
        /// <summary>
        /// Raw datagrams from both receive loops, drained by ProcessRepliesLoop.
        /// </summary>
        private BlockingCollection<ReceivedPacket> receiveQueue = new
            BlockingCollection<ReceivedPacket>();
        /// <summary>
        /// Requests sent or about to be sent, keyed by sequence number and shared by SendLoop,
        /// TimeoutLoop and ProcessRepliesLoop; whichever removes an entry first reports it, so each
        /// request is reported at most once.
        /// </summary>
        private ConcurrentDictionary<UInt16, PacketInformation> pendingPackets = new
            ConcurrentDictionary<UInt16, PacketInformation>();
        private readonly CancellationTokenSource cancellationTokenSource = new
            CancellationTokenSource();
        /// <summary>
        /// Wakes TimeoutLoop early: set after each successful send so a new, nearer deadline is
        /// noticed, and set by Stop so an indefinite wait ends.
        /// </summary>
        private readonly AutoResetEvent timeoutSignal = new
            AutoResetEvent(false);
        public event EventHandler<PacketInformation> OnPacketResponse;
        public event AspectLayout ContextException;
        private IntPtr ipv4Socket = IntPtr.Zero;
        private IntPtr ipv6Socket = IntPtr.Zero;
        private ManualResetEventSlim probeSentEvent = new
            ManualResetEventSlim();
        /// <summary>
        /// Address family for reopening the IPv6 socket, chosen by PluginSite.ShowIcon between a
        /// numeric family value and InterNetworkV6.
        /// </summary>
        private static readonly AddressFamily ipv6AddressFamily = PluginSite.ShowIcon
            ? (AddressFamily)30
            : AddressFamily.InterNetworkV6;
        private static readonly SocketType icmpSocketType = PluginSite.ShowIcon
            ? SocketType.Dgram
            : SocketType.Raw;
        private bool supportsIPv4;
        private bool supportsIPv6;
        private UInt16 sequenceNumber;
        /// <summary>
        /// Written into every outgoing header; replies with another identifier are ignored by
        /// ProcessRepliesLoop.
        /// </summary>
        private UInt16 identifier;
        private byte[] ipv4ProbePacket;
        private byte[] ipv6ProbePacket;
        private CancellationToken cancellationToken;
        private bool isStarted;
        public ToolbarDesigner() { }
        /// <summary>
        /// True when more than 10 requests wait in the send queue, e.g. 11 queued.
        /// </summary>
        public bool IsOverScheduled => sendQueue.Count > 10;
        public decimal PacketsSent {
            get => packetsSent;
            set => packetsSent = value;
        }
        public Action ThreadPrioritySetter {
            get => threadPrioritySetter;
            set => threadPrioritySetter = value;
        }
        public bool SupportsIPv4 { get => supportsIPv4; private set => supportsIPv4 = value; }
        public bool SupportsIPv6 {
            get => supportsIPv6;
            private set => supportsIPv6 = value;
        }
        /// <summary>
        /// Calls Start only while isStarted is false.
        /// </summary>
        public void EnsureStarted() {
            if (isStarted == false) Start();
        }
        /// <summary>
        /// isStarted is cleared first so a second call returns at once. Completing the queues ends
        /// the consuming loops, cancelling stops the receive and timeout loops, and the signal
        /// frees TimeoutLoop from an untimed wait before both socket handles are freed.
        /// </summary>
        public void Stop() {
            if (isStarted == false) return;
            isStarted = false;
            receiveQueue.CompleteAdding();
            sendQueue.CompleteAdding();
            cancellationTokenSource.Cancel();
            timeoutSignal.Set();
            Int32 ipv4CloseResult = ConfigDictionary.FreeFunction(ipv4Socket);
            Int32 ipv6CloseResult = ConfigDictionary.FreeFunction(ipv6Socket);
        }
        /// <summary>
        /// On Windows, opening and disposing a throwaway UDP socket makes the .NET runtime start
        /// Winsock; any exception is ignored, and other platforms do nothing.
        /// </summary>
        private void EnsureWinsockInitialized() {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                try {
                    using (var socket = new Socket(
                            AddressFamily.InterNetwork, SocketType.Dgram,
                            ProtocolType.Udp)) { }
                } catch { }
            }
        }
        /// <summary>
        /// Each request is checked on its own; a failure is reported through ContextException with
        /// its CollectorID and the loop moves on, so one bad request does not stop the rest. For
        /// example an IPv4 request of size 20 is rejected with the message formatted with 28.
        /// </summary>
        public void SendPackets(
                params PacketInformation[] packetRequests) {
            foreach (var request in packetRequests) {
                try {
                    switch (request.TargetAddress.AddressFamily) {
                        case AddressFamily.InterNetwork:
                            if (SupportsIPv4 == false)
                                throw new Exception(
                                    Resources.cannot_send_ipv4);
                            if (request.PacketSize < 28)
                                throw new ArgumentException(
                                    String.Format(Resources.icmp_too_tiny, 28));
                            break;
                        case AddressFamily.InterNetworkV6:
                            if (SupportsIPv6 == false)
                                throw new Exception(
                                    Resources.cannot_send_ipv6);
                            if (request.PacketSize < 48)
                                throw new ArgumentException(
                                    String.Format(Resources.icmp_too_tiny, 48));
                            break;
                        default:
                            throw new ArgumentException(String.Format(
                                Resources.unsupported_target_family,
                                request.TargetAddress.AddressFamily));
                    }
                    sendQueue.Add(request);
                } catch (Exception e) { ContextException(e, request.CollectorID); }
            }
        }
        /// <summary>
        /// Scans all pending requests, completes every one whose timeout timestamp has passed, then
        /// sleeps until the nearest remaining deadline. Timestamps are compared with
        /// ProjectType.RegisterCommand and converted with TimeSpan.FromTicks, so they are handled
        /// as ticks.
        /// </summary>
        private void TimeoutLoop() {
            Utils.DialogTreeSelectionType.RegisterCommand(Resources.packet_cleaner_started);
            var waitEvent = new ManualResetEventSlim();
            while (cancellationToken.IsCancellationRequested == false) {
                var expired = new List<UInt16>();
                var now = ProjectType.RegisterCommand();
                var nextTimeout = Int64.MaxValue;
                foreach (var kvp in pendingPackets) {
                    var timeoutTimestamp = kvp.Value.TimeoutTimestamp;
                    // A timeout timestamp of 0 is skipped, so such a request never expires here.
                    if (timeoutTimestamp == 0) continue;
                    if (timeoutTimestamp <= now) {expired.Add(kvp.Key);}
                    else if (timeoutTimestamp < nextTimeout) {nextTimeout = timeoutTimestamp;}
                }
                foreach (var sequence in expired) {
                    // TryRemove can lose to ProcessRepliesLoop when a reply arrives at the same
                    // moment; the loser reports nothing.
                    if (pendingPackets.TryRemove(sequence, out PacketInformation request)) {
                        request.SetDidTimeout();
                        OnPacketResponse?.Invoke(this, request);
                    }
                }
                if (nextTimeout <= now) continue;
                // With no deadline pending, only timeoutSignal (a send or Stop) wakes the loop.
                if (nextTimeout == Int64.MaxValue) {timeoutSignal.WaitOne();}
                else {
                    var remaining = nextTimeout - now;
                    // Deadlines closer than 50 ms are waited out in full 50 ms sleeps on a local
                    // event, so expiry can be reported up to about 50 ms late: with 20 ms
                    // remaining the loop sleeps 50 ms and reports roughly 30 ms after the
                    // deadline.
                    if (remaining < TimeSpan.TicksPerMillisecond * 50) {
                        waitEvent.Wait(TimeSpan.FromTicks(TimeSpan.TicksPerMillisecond * 50));
                    } else {
                        var waitTime = TimeSpan.FromTicks(remaining);
                        // Longer waits use timeoutSignal so a new send can cut the wait short;
                        // with 200 ms remaining the loop waits at most 200 ms.
                        timeoutSignal.WaitOne(waitTime);
                    }
                }
            }
        }
        /// <summary>
        /// Runs until sendQueue is completed by Stop and drained. hopSet and sent are kept across
        /// iterations and only one of them is refreshed when hop setting fails, but a false hopSet
        /// alone sends the request down the failure path.
        /// </summary>
        private void SendLoop() {
            Utils.DialogTreeSelectionType.RegisterCommand(Resources.packet_sender_started);
            try {
                Int32 error = 0;
                bool hopSet = true, sent = true;
                foreach (var request in sendQueue.GetConsumingEnumerable()) {
                    // Sequence numbers run 1 to 65535 and then wrap: at 65534 the increment yields
                    // 65535 for this request and resets the counter to 0, so the next request gets
                    // 1.
                    UInt16 sequence = ++sequenceNumber;
                    if (sequenceNumber == UInt16.MaxValue) {sequenceNumber = 0;}
                    // The request is stored as pending before it is sent, so a reply that arrives
                    // quickly can still be matched. A number wrapping onto a request that is still
                    // pending makes TryAdd fail; that request is reported and not sent.
                    if (!pendingPackets.TryAdd(sequence, request)) {
                        ContextException?.Invoke(new Exception(Resources.unable_store_pending), request.CollectorID);
                        continue;
                    }
                    if (request.TargetAddress.AddressFamily == AddressFamily.InterNetwork) {
                        // The assignment inside the condition keeps the hop result for the failure
                        // message below; the packet is sent only when the hop was set.
                        if (hopSet = SetIPv4Ttl(request.Hop, ref error)) {
                            sent = SendIPv4Packet(request, sequence, ref error);
                        }
                    }
                    else if (hopSet = SetIPv6HopLimit(request.Hop, ref error)) {
                        sent = SendIPv6Packet(request, sequence, ref error);
                    }
                    // On failure the request is removed from pending and completed as timed out
                    // with a message. The first format argument picks one resource when the hop
                    // was set but sending failed, and another when setting the hop failed; the
                    // last is the error code.
                    if (sent && hopSet) timeoutSignal.Set();
                    else if (pendingPackets.TryRemove(sequence, out var removed)) {
                        var message = String.Format(Resources.unable_to_send_packet,
                            hopSet ? Resources.unable_set_dont_fragment :
                                Resources.unable_set_tos,
                            request.TargetAddress.AddressFamily ==
                                AddressFamily.InterNetwork ?
                                Resources.ipv4_prefix : Resources.ipv6_prefix,
                            error);
                        request.SetDidTimeout(message);
                        OnPacketResponse?.Invoke(this, request);
                    }
                }
            }
            catch (OperationCanceledException) { }
        }
        /// <summary>
        /// Builds the ICMP header with the identifier and this sequence, serialises it, optionally
        /// sends a probe, applies per-request socket options and sends. The payload length is
        /// PacketSize minus 28, e.g. a 64-byte request passes 36 to
        /// DriveSettings.IncreaseConnection. Returns false with error set to the native error, or
        /// to -1 after an exception.
        /// </summary>
        private bool SendIPv4Packet(
                PacketInformation request,
                UInt16 sequence, ref Int32 error) {
            try {
                var header = new PartitionAttribute.TextFileDesigner {
                    reasonEnabled = PartitionAttribute.ActionEventArgs.previousAddress,
                    cdk = 0,
                    cdl = identifier,
                    previousAddress = sequence,
                    cdm = DriveSettings.IncreaseConnection(
                        request.PacketSize - 28, request.Cargo)
                };
                var packet = header.RegisterCommand();
                if (PluginSite.QuoteForm) {
                    if (request.IsTargetProbe) {
                        Int32 probeError = 0;
                        // A hop limit of 1 is set for the probe, and the request's hop is set
                        // again after the probe.
                        SetIPv4Ttl(1, ref probeError);
                        var probeResult = ConfigDictionary.DetachActivator(
                            ipv4Socket, ipv4ProbePacket, request.TargetAddress,
                            AddressFamily.InterNetwork);
                        // Waits at most 30 ms on probeSentEvent before restoring the request's
                        // hop.
                        bool probeSent = probeSentEvent.Wait(30);
                        SetIPv4Ttl(request.Hop, ref probeError);
                    }
                }
                // Type of service and don't-fragment are set on every send because one socket
                // serves all requests; AllowFragmentation false gives dontFragment 1.
                Int32 typeOfService = request.ToS;
                var tosResult = ConfigDictionary.RebuildBuilder(ipv4Socket,
                    SocketOptionLevel.IP,
                    SocketOptionName.TypeOfService,
                    ref typeOfService, sizeof(Int32));
                Int32 dontFragment = request.AllowFragmentation == false ? 1 : 0;
                var dontFragmentResult = ConfigDictionary.RebuildBuilder(ipv4Socket,
                    SocketOptionLevel.IP,
                    SocketOptionName.DontFragment,
                    ref dontFragment, sizeof(Int32));
                // The send time is stamped just before sending, so probe waits and option calls
                // are not counted in the measured round trip.
                request.SetSentNow();
                if (ConfigDictionary.DetachActivator(ipv4Socket,
                        packet,
                        request.TargetAddress,
                        AddressFamily.InterNetwork) == -1) {
                    error = Marshal.GetLastWin32Error();
                    return false;
                }
                return true;
            }
            catch (Exception e) {
                ContextException(e, request.CollectorID);
                error = -1;
                return false;
            }
        }
        /// <summary>
        /// Same steps as SendIPv4Packet for IPv6, with 48 subtracted from PacketSize for the
        /// payload and no type of service or don't-fragment options.
        /// </summary>
        private bool SendIPv6Packet(
                PacketInformation request,
                UInt16 sequence, ref Int32 error) {
            try {
                var header = new PartitionAttribute.NodeType {
                    reasonEnabled = PartitionAttribute.DeploymentTable.lockCache,
                    cdh = 0,
                    previousAddress = identifier,
                    dataMap = sequence,
                    cdj = DriveSettings.IncreaseConnection(
                        request.PacketSize - 48, request.Cargo)
                };
                var packet = header.RegisterCommand();
                if (PluginSite.QuoteForm) {
                    if (request.IsTargetProbe) {
                        Int32 probeError = 0;
                        SetIPv6HopLimit(1, ref probeError);
                        var probeResult = ConfigDictionary.DetachActivator(
                            ipv6Socket, ipv6ProbePacket, request.TargetAddress,
                            AddressFamily.InterNetworkV6);
                        bool probeSent = probeSentEvent.Wait(30);
                        SetIPv6HopLimit(request.Hop, ref probeError);
                    }
                }
                request.SetSentNow();
                if (ConfigDictionary.DetachActivator(ipv6Socket,
                        packet,
                        request.TargetAddress,
                        AddressFamily.InterNetworkV6) == -1) {
                    error = Marshal.GetLastWin32Error();
                    return false;
                }
                return true;
            }
            catch (Exception e) {
                ContextException(e, request.CollectorID);
                error = -1;
                return false;
            }
        }
        /// <summary>
        /// Applies the hop value to the IPv4 socket; returns true on success. On failure with
        /// PluginSite.QuoteForm set, errors 9 or 22 cause the socket to be freed, recreated with
        /// PublishImage and tried once. Other errors reopen the socket through ReopenIPv4Socket and
        /// retry by recursion; the retry's error goes to its own local and is not copied into the
        /// caller's error.
        /// </summary>
        private bool SetIPv4Ttl(
                UInt16 hop, ref Int32 error) {
            Int32 value = hop;
            if(ConfigDictionary.RebuildBuilder(ipv4Socket,
                    SocketOptionLevel.IP, SocketOptionName.ReuseAddress,
                    ref value, sizeof(Int32)) == -1) {
                error = Marshal.GetLastWin32Error();
                if (PluginSite.QuoteForm) {
                    if (error == (int)Errno.BadFileDescriptor ||
                            error == (int)Errno.InvalidArgument) {
                        ConfigDictionary.FreeFunction(ipv4Socket);
                        ipv4Socket = ConfigDictionary.PublishImage(SocketType.Raw);
                        // The recreated socket is tried once.
                        value = hop;
                        return ConfigDictionary.RebuildBuilder(ipv4Socket,
                            SocketOptionLevel.IP, SocketOptionName.ReuseAddress,
                            ref value, sizeof(Int32)) != -1;
                    } else if (ReopenIPv4Socket(ref ipv4Socket)) {
                        Int32 retryError = 0;
                        return SetIPv4Ttl(hop, ref retryError);
                    }
                    return false;
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// IPv6 counterpart of SetIPv4Ttl, recreating through QuoteVector and reopening through
        /// ReopenIPv6Socket.
        /// </summary>
        private bool SetIPv6HopLimit(
                UInt16 hop, ref Int32 error) {
            Int32 value = hop;
            if(ConfigDictionary.RebuildBuilder(ipv6Socket,
                    SocketOptionLevel.IPv6, SocketOptionName.ReuseAddress,
                    ref value, sizeof(Int32)) == -1) {
                error = Marshal.GetLastWin32Error();
                if (PluginSite.QuoteForm) {
                    if (error == (int)Errno.BadFileDescriptor ||
                            error == (int)Errno.InvalidArgument) {
                        ConfigDictionary.FreeFunction(ipv6Socket);
                        ipv6Socket = ConfigDictionary.QuoteVector(
                            SocketType.Raw);
                        value = hop;
                        return ConfigDictionary.RebuildBuilder(ipv6Socket,
                            SocketOptionLevel.IPv6, SocketOptionName.ReuseAddress,
                            ref value, sizeof(Int32)) != -1;
                    } else if (ReopenIPv6Socket(ref ipv6Socket)) {
                        Int32 retryError = 0;
                        return SetIPv6HopLimit(hop, ref retryError);
                    }
                    return false;
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Blocks in DetachTreeNode for each datagram and queues it with its arrival time. The time
        /// is taken right after the receive so queueing delay does not add to the round trip. A
        /// cancellation seen after the receive returns ends the loop without queueing, which covers
        /// a receive that Stop ends by closing the socket.
        /// </summary>
        private void ReceiveIPv4Loop() {
            Utils.DialogTreeSelectionType.RegisterCommand(Resources.ipv4_collector_started);
            while (cancellationToken.IsCancellationRequested == false) {
                try {
                    // Buffer sized 1024; the whole buffer is queued, not only the received bytes,
                    // and ProcessRepliesLoop reads it by offset.
                    var buffer = ConnectionEventArgs.RegisterCommand(1024);
                    var bytesReceived = ConfigDictionary.DetachTreeNode(ipv4Socket,
                        AddressFamily.InterNetwork, buffer,
                        out var address, out UInt16 _);
                    var timestamp = ProjectType.RegisterCommand();
                    if (cancellationToken.IsCancellationRequested) return;
                    if (bytesReceived >= 0) {
                        receiveQueue.TryAdd(new ReceivedPacket(timestamp, address, buffer));
                    }
                    else {
                        int error = Marshal.GetLastWin32Error();
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception e) { ContextException(e, WindowLoader.reasonEnabled); }
            }
        }
        /// <summary>
        /// IPv6 counterpart of ReceiveIPv4Loop; unlike it, an OperationCanceledException here falls
        /// into the general handler and is reported.
        /// </summary>
        private void ReceiveIPv6Loop() {
            Utils.DialogTreeSelectionType.RegisterCommand(Resources.ipv6_collector_started);
            while (cancellationToken.IsCancellationRequested == false) {
                try {
                    var bytes = ConnectionEventArgs.RegisterCommand(1024);
                    var bytesReceived = ConfigDictionary.DetachTreeNode(ipv6Socket,
                        AddressFamily.InterNetworkV6, bytes,
                        out var address, out UInt16 _);
                    var timestamp = ProjectType.RegisterCommand();
                    if (cancellationToken.IsCancellationRequested) return;
                    if (bytesReceived >= 0) {
                        receiveQueue.TryAdd(new ReceivedPacket(timestamp, address, bytes));
                    }
                    else {
                        int error = Marshal.GetLastWin32Error();
                    }
                }
                catch (Exception e) { ContextException(e, WindowLoader.reasonEnabled); }
            }
        }
        /// <summary>
        /// Parses each queued datagram, keeps only the two accepted ICMP types per family, and
        /// completes the pending request whose sequence it carries. A failure on one datagram is
        /// reported and the loop continues with the next.
        /// </summary>
        private void ProcessRepliesLoop() {
            Utils.DialogTreeSelectionType.RegisterCommand(Resources.reader_finished);
            Int16 ipPacketHeaderLength = 0;
            UInt16 sequenceId = 0;
            try {
                foreach (var packet in receiveQueue.GetConsumingEnumerable()) {
                    try {
                        var address = packet.Address;
                        if (address.AddressFamily ==
                                AddressFamily.InterNetwork) {
                            // For IPv4, the ICMP type and code follow the IP header, whose
                            // length (IHL) is in the low nibble of its first byte.
                            var ihl = (packet.Buffer[0] & 0x0F) * 4;
                            // Example: a first byte of 0x45 gives IHL 5, so 20 bytes, and the type
                            // is read at offset 20.
                            var type = (PartitionAttribute.ActionEventArgs)packet.Buffer[ihl];
                            var code = packet.Buffer[ihl + 1];
                            switch (type) {
                                case PartitionAttribute.ActionEventArgs.reasonEnabled:
                                case PartitionAttribute.ActionEventArgs.nextManager:
                                    // Starts from DisableFunction's offset for this type and
                                    // adjusts it for the real IPv4 header length: an IHL of 20
                                    // leaves that offset unchanged, while 24 (with options) moves
                                    // it 4 bytes later.
                                    ipPacketHeaderLength = (Int16)(ConfigDictionary.DisableFunction(type) - 20 + ihl);
                                    break;
                                default:
                                    continue;
                            }
                        } else if (address.AddressFamily ==
                                AddressFamily.InterNetworkV6) {
                            // The IPv6 buffer starts at the ICMPv6 header, so type and code are
                            // the first two bytes.
                            var type = (PartitionAttribute.DeploymentTable)packet.Buffer[0];
                            var code = packet.Buffer[1];
                            if (type != PartitionAttribute.DeploymentTable.queryCollection &&
                                    type != PartitionAttribute.DeploymentTable.dataMap) continue;
                            ipPacketHeaderLength = ConfigDictionary.ReplaceAssistant(type);
                        }
                        // Identifier and sequence are read at 4 and 6 bytes past the computed
                        // start, in the machine's byte order as BitConverter reads it.
                        var replyIdentifier = BitConverter.ToUInt16(
                            packet.Buffer, ipPacketHeaderLength + 4);
                        sequenceId = BitConverter.ToUInt16(
                            packet.Buffer, ipPacketHeaderLength + 6);
                        if (replyIdentifier != identifier) continue;
                        // Removal decides the outcome against TimeoutLoop; a sequence already
                        // timed out or unknown is dropped silently.
                        if (pendingPackets.TryRemove(sequenceId, out var pending)) {
                            pending.SetDidReplyAtTimestamp(packet.Timestamp);
                            pending.SetReplyAddress(address);
                            if (OnPacketResponse != null) OnPacketResponse(this, pending);
                        }
                    }
                    catch (Exception e) { ContextException(e, WindowLoader.reasonEnabled); }
                }
            }
            catch (OperationCanceledException) { }
        }
        /// <summary>
        /// Maps an ICMPv6 type to the offset of the echo fields: types 1 to 4 give 48 and types 128
        /// or 129 give 0, so a type-1 message has its identifier read at 52. Every other type also
        /// gives 48.
        /// </summary>
        private Int16 GetIPv6HeaderOffset(PartitionAttribute.DeploymentTable type) {
            var value = (byte)type;
            if (value >= 1 && value <= 4) return 48;
            if (value == 128 || value == 129) return 0;
            return 48;
        }
        /// <summary>
        /// Opens a new ICMP datagram socket only when the current handle fails IsSocketValid;
        /// returns true only if the new one passes.
        /// </summary>
        private bool ReopenIPv4Socket(ref IntPtr socket) {
            if (IsSocketValid(socket) == false) {
                socket = ConfigDictionary
                        .CloseNode(AddressFamily.InterNetwork,
                        SocketType.Dgram, ProtocolType.Icmp);
                if (IsSocketValid(socket)) return true;
            }
            return false;
        }
        private bool ReopenIPv6Socket(ref IntPtr socket) {
            if (IsSocketValid(socket) == false) {
                socket = ConfigDictionary.CloseNode(ipv6AddressFamily,
                    SocketType.Dgram, ProtocolType.IcmpV6);
                if (IsSocketValid(socket)) return true;
            }
            return false;
        }
        /// <summary>
        /// With PluginSite.RegisterCommand set, every handle counts as valid. Otherwise a zero
        /// handle is invalid, and a non-zero one is valid only when fcntl returns exactly 0; any
        /// other result frees the handle and returns false.
        /// </summary>
        private bool IsSocketValid(IntPtr socket) {
            if (PluginSite.RegisterCommand) return true;
            if (socket.Equals(IntPtr.Zero) == false) {
                if (Fcntl(socket, FcntlCommand.GetFileDescriptorFlags) == 0)
                    return true;
                var closeResult = ConfigDictionary.FreeFunction(socket);
            }
            return false;
        }
        /// <summary>
        /// The optional setter runs first, on the same thread that then runs the receive loop; the
        /// other two runners do the same.
        /// </summary>
        private void RunIPv4Receiver() {
            ThreadPrioritySetter?.Invoke();
            ReceiveIPv4Loop();
        }
        private void RunIPv6Receiver() {
            ThreadPrioritySetter?.Invoke();
            ReceiveIPv6Loop();
        }
        private void RunSender() {
            ThreadPrioritySetter?.Invoke();
            SendLoop();
        }
        /// <summary>
        /// One received datagram: arrival time, source address and the full receive buffer.
        /// </summary>
        private class ReceivedPacket {
            private Int64 timestamp;
            private byte[] buffer;
            private IPAddress address;
            public ReceivedPacket(Int64 timestamp, IPAddress address, byte[] buffer) {
                Timestamp = timestamp; Buffer = buffer;
                Address = address;
            }
            public Int64 Timestamp {
                get => timestamp;
                private set => timestamp = value;
            }
            public byte[] Buffer {
                get => buffer;
                private set => buffer = value;
            }
            public IPAddress Address {
                get => address;
                private set => address = value;
            }
        }
    }
}
