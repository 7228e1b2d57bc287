/*
 * Sends ICMP echo requests over IPv4 and IPv6 sockets, matches the replies that come back, and
 * reports each request once, either as answered or as timed out. SendPackets only validates and
 * queues requests, and Start launches four long-running tasks: a sender that drains the queue, one
 * receiver per address family, and a watcher that expires overdue requests. The sender and the
 * watcher share openRequests, keyed by the 16-bit echo sequence, while the receivers read from it.
 * A request is reported by whichever of the reply path or the timeout scan removes it first. The
 * sender wakes the watcher through pendingRepliesSignal after each send, and Stop ends the loops
 * by completing the queue and cancelling the shared token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.PacketGenerator;
using Seldevel.Settings;

namespace CoreLib
{
    /// <summary>
    /// Managed-socket ICMP generator; replies are told apart from other processes' traffic by the
    /// process-id identifier and from each other by the sequence number.
    /// </summary>
    [Obsolete("This generator is unsupported, instead use IcmpSocketsPInvoke")]
    public class LineProvider : IPacketGenerator
    {
        #region Public properties/methods

        public const string reasonEnabled = "IcmpSocketsManaged";

        /// <summary>
        /// Approximate number of packets sent.
        /// </summary>
        decimal packetsSent;
        public decimal PacketsSent { get { return packetsSent; } set { packetsSent = value; } }

        /// <summary>
        /// Do your best to set your sending/receiving thread to a very high priority.  This delegate is invoked at the beginning of
        /// the sending and receiving threads.
        /// </summary>
        Action threadPrioritySetter;
        public Action ThreadPrioritySetter { get { return threadPrioritySetter; } set { threadPrioritySetter = value; } }

        /// <summary>
        /// This flag indicates whether more than ten packet requests are queued and haven't been processed yet, meaning
        /// we are currently scheduled beyond our capacity on processing all packets.
        /// </summary>
        public bool IsOverScheduled { get { return pendingRequests.Count > 10; } }

        /// <summary>
        /// This event is invoked whenever an exception occurs while creating sockets, sending or receiving packets.
        /// </summary>
        public event AspectLayout ContextException;

        /// <summary>
        /// This event is invoked whenever a packet response has been received or a packet request has timed out.
        /// Its sender will be this instance.
        /// </summary>
        public event EventHandler<PacketInformation> OnPacketResponse;

        /// <summary>
        /// Starts the sender and receivers.
        /// </summary>
        public void Start()
        {
            // ThreadPrioritySetter is invoked without a null check at the top of three of the four
            // tasks, so it must be assigned before Start is called.
            isStarted = true;
            // The token comes from a single readonly source, so once Stop has cancelled it, a
            // later Start hands the loops an already-cancelled token.
            cancellationToken = cancellationTokenSource.Token;
            // The process id is truncated to 16 bits, so a pid of 70000 gives identifier 4464;
            // replies carrying any other identifier are dropped in ProcessReply.
            identifier = (ushort)Process.GetCurrentProcess().Id;

            // The probe carries identifier 0 and sequence 0 with a one-byte payload, so its
            // replies match this instance only when the truncated pid is itself 0.
            PartitionAttribute.TextFileDesigner probe = new PartitionAttribute.TextFileDesigner()
            {
                reasonEnabled = PartitionAttribute.ActionEventArgs.previousAddress,
                cdk = 0,
                cdl = 0,
                previousAddress = 0,
                cdm = ConnectionEventArgs.RegisterCommand(1),
            };

            probeBuffer = probe.RegisterCommand();

            // The receivers start before the sender so replies to the first requests have a socket
            // waiting for them.
            Task.Factory.StartNew(ReceiveV4Thread, TaskCreationOptions.LongRunning);
            Task prepareTask = Task.Factory.StartNew(ReceiveV6Thread, TaskCreationOptions.LongRunning);
            Task.Factory.StartNew(SendThread, TaskCreationOptions.LongRunning);
            Task repliesTask = Task.Factory.StartNew(PendingRepliesThread, TaskCreationOptions.LongRunning);
        }

        public void EnsureStarted()
        {
            if (!isStarted)
                Start();
        }

        /// <summary>
        /// Attempts to gracefully shut down sender and receiver.  It is not explicit at all, as this type
        /// is not really intended to be shut-down-able, just cancel-able for the <see cref="SendPackets(PacketInformation[])"/>
        /// method.  However, if used, this would allow you to request it stop sending and receiving.
        /// </summary>
        public void Stop()
        {
            if (!isStarted)
                return;
            isStarted = false;

            // Completing the queue ends SendLoop's consuming enumeration once it is empty, and any
            // later SendPackets call fails because BlockingCollection rejects Add after
            // CompleteAdding.
            pendingRequests.CompleteAdding();

            /*
             * This generator is not really intended to be 'shutdown-able', just cancel-able for the current
             * cancellation token so a new one can be issued.
             */
            cancellationTokenSource.Cancel();

            // Wakes the watcher if it is blocked waiting for work, so it re-checks the
            // now-cancelled token; receivers blocked in ReceiveFrom only see it after their next
            // datagram.
            pendingRepliesSignal.Set();
        }

        /// <summary>
        /// Queues packets.
        /// </summary>
        /// <param name="packetRequests"></param>
        public void SendPackets(params PacketInformation[] packetRequests)
        {
            // Each element is checked and queued in turn, so an exception on a later element
            // leaves the earlier ones already queued.
            foreach (var pg in packetRequests)
            {
                switch (pg.TargetAddress.AddressFamily)
                {
                    case AddressFamily.InterNetwork:
                        // SendV4 pads the payload with PacketSize minus 28 bytes (20 IP plus 8
                        // ICMP), so a PacketSize of 64 gives 36 payload bytes and anything below
                        // 28 would be a negative count.
                        if (pg.PacketSize < 20 + 8)
                        {
                            throw new ArgumentException(IconSerializer.RegisterCommand(EditorOptions.RegisterCommand(55636), (Int16)(20 + 8)));
                        }
                        break;
                    // IPv6 sizes are not checked here; SendV6 subtracts 48 from PacketSize when
                    // sizing the payload.
                    case AddressFamily.InterNetworkV6:
                        break;
                    default:
                        throw new ArgumentException(ProcessType.RegisterCommand(EditorOptions.RegisterCommand(55717), pg.TargetAddress.AddressFamily, EditorOptions.RegisterCommand(55728)));
                }

                pendingRequests.Add(pg);
            }

        }

        #endregion

        #region Private

        BlockingCollection<PacketInformation> pendingRequests = new BlockingCollection<PacketInformation>();
        /// <summary>
        /// In-flight requests keyed by echo sequence; whichever of ProcessReply and the watcher
        /// removes an entry first is the only one that raises OnPacketResponse for it.
        /// </summary>
        ConcurrentDictionary<UInt16, PacketInformation> openRequests = new ConcurrentDictionary<UInt16, PacketInformation>();
        readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        CancellationToken cancellationToken;
        UInt16 sequence;
        UInt16 identifier;
        bool isStarted;

        private class PendingReply
        {
            private long timestamp;
            public long Timestamp { get => timestamp; private set => timestamp = value; }

            private byte[] buffer;
            public byte[] Buffer { get => buffer; private set => buffer = value; }

            private EndPoint endPoint;
            public EndPoint EndPoint { get => endPoint; private set => endPoint = value; }

            public PendingReply(long timestamp, EndPoint endPoint, byte[] buffer)
            {
                this.Timestamp = timestamp;
                this.Buffer = buffer;
                this.EndPoint = endPoint;
            }
        }

        readonly AutoResetEvent pendingRepliesSignal = new AutoResetEvent(false);
        AutoResetEvent probeSignal = new AutoResetEvent(false);

        Socket icmpV4Socket;
        Socket icmpV6Socket;
        Byte[] probeBuffer;

        /// <summary>
        /// Runs on the watcher task: each pass scans all open requests, expires those whose
        /// deadline has passed, and then sleeps until the nearest remaining deadline or until a
        /// send wakes it.
        /// </summary>
        void ProcessPendingReplies()
        {
            Utils.DialogTreeSelectionType.RegisterCommand(EditorOptions.RegisterCommand(55757));

            ManualResetEventSlim waitHandle = new ManualResetEventSlim();

            while (!cancellationToken.IsCancellationRequested)
            {
                List<System.UInt16> removedList = new List<System.UInt16>();

                long now = ProjectType.RegisterCommand();
                long nextTimeout = long.MaxValue;

                foreach (KeyValuePair<System.UInt16, PacketInformation> kvp in openRequests)
                {
                    long timeout = kvp.Value.TimeoutTimestamp;

                    // A zero TimeoutTimestamp is skipped, so such a request never expires here and
                    // leaves only when a reply removes it.
                    if (timeout != 0)
                    {
                        if (timeout <= now)
                        {
                            removedList.Add(kvp.Key);
                        }
                        else
                        {
                            if (timeout < nextTimeout)
                                nextTimeout = timeout;
                        }
                    }
                }

                foreach (var key in removedList)
                {
                    // TryRemove can fail if a reply was matched between the scan and this point;
                    // the reply path has then already reported the request.
                    if (openRequests.TryRemove(key, out PacketInformation removedInformation))
                    {
                        removedInformation.SetDidTimeout();
                        OnPacketResponse?.Invoke(this, removedInformation);
                    }
                }

                if (nextTimeout <= now)
                    continue;

                // No request has a deadline, so the watcher blocks until a send or Stop sets the
                // signal.
                if (nextTimeout == long.MaxValue)
                {
                    bool signaled = pendingRepliesSignal.WaitOne();
                    continue;
                }

                // The difference is treated as ticks by the waits below, where 500000 ticks is 50
                // ms; with now at 1000000 and nextTimeout at 1300000, the 300000-tick remainder
                // takes the fixed-wait branch.
                long waitTimeout = nextTimeout - now;
                const long precisionThreshold = 500000;
                if (waitTimeout < precisionThreshold)
                {
                    // The local handle is never set, so this is a plain 50 ms sleep that sends
                    // cannot cut short and that may overshoot the nearest deadline.
                    bool signaled = waitHandle.Wait(TimeSpan.FromTicks(precisionThreshold));
                }
                else
                {
                    TimeSpan waitSpan = TimeSpan.FromTicks(waitTimeout);
                    // A deadline 2000000 ticks away gives a 200 ms wait, ended early if a send
                    // signals that a new deadline may be nearer.
                    bool signaled = pendingRepliesSignal.WaitOne(waitSpan);
                }
            }
        }

        /// <summary>
        /// Parses an incoming datagram to find the original echo header, then hands the matching
        /// open request to OnPacketResponse with its reply time and replying address.
        /// </summary>
        void ProcessReply(Byte[] buffer, int length, IPAddress remoteAddress)
        {
            try
            {
                long now = ProjectType.RegisterCommand();

                // ICMPv6 sockets deliver no IP header: echo reply is type 129, time exceeded 3.
                bool isV6 = remoteAddress.AddressFamily == AddressFamily.InterNetworkV6;
                // The low nibble of the first IPv4 byte is the header length in 32-bit words, so
                // 0x45 gives 5 times 4, that is 20.
                int ihl = isV6 ? 0 : (buffer[0] & 0x0F) * 4;
                PartitionAttribute.ActionEventArgs actualIcmpType = (PartitionAttribute.ActionEventArgs)buffer[ihl];
                Int16 icmpEchoHeaderOffset;
                // Offset ihl skips the IPv4 header that raw ICMP sockets deliver, so buffer[ihl] is
                // the ICMP type; type 0 is an echo reply whose echo header begins right there.
                if (buffer[ihl] == (isV6 ? 129 : 0))
                {
                    icmpEchoHeaderOffset = (Int16)ihl;
                }
                else if (isV6 && buffer[0] == 3)
                {
                    // ICMPv6 header (8) and the quoted IPv6 header (40).
                    icmpEchoHeaderOffset = 48;
                }
                else if (!isV6 && actualIcmpType == PartitionAttribute.ActionEventArgs.nextManager)
                {
                    // For the other accepted type the echo header sits 28 bytes after the outer
                    // IP header: an 8-byte ICMP header, then the quoted 20-byte IP header of
                    // the original request.
                    icmpEchoHeaderOffset = (Int16)(ihl + 28);
                }
                else
                {
                    return;
                }

                // Identifier and sequence are read with BitConverter in host byte order, the same
                // way they are compared with the values this instance wrote.
                UInt16 replyIdentifier = BitConverter.ToUInt16(buffer, icmpEchoHeaderOffset + 4);
                UInt16 replySequence = BitConverter.ToUInt16(buffer, icmpEchoHeaderOffset + 6);
                if (replyIdentifier != this.identifier)
                {
                    return;
                }

                // A sequence that is no longer open, for example one the watcher already timed
                // out, is dropped so no request is reported twice.
                if (!openRequests.TryRemove(replySequence, out PacketInformation requestInformation))
                {
                    return;
                }

                requestInformation.SetDidReplyAtTimestamp(now);
                requestInformation.SetReplyAddress(remoteAddress);

                OnPacketResponse?.Invoke(this, requestInformation);
            }
            catch (Exception ex)
            {
                // Any parsing failure is reported through ContextException instead of ending the
                // receiver loop.
                ContextException.Invoke(ex, WindowLoader.reasonEnabled);
            }
        }

        /// <summary>
        /// Sender task body: it creates the shared send sockets once and then assigns each queued
        /// request the next sequence number before sending it.
        /// </summary>
        void SendLoop()
        {
            icmpV4Socket = CreateIcmpV4Socket();
            icmpV4Socket.Blocking = true;

            icmpV6Socket = CreateIcmpV6Socket();
            icmpV6Socket.Blocking = true;

            try
            {
                foreach (PacketInformation openRequest in pendingRequests.GetConsumingEnumerable())
                {
                    UInt16 currentSequence = ++sequence;    // We are incrementing before, that way, in the initial condition we are 1 instead of 0.
                    // Sequences run from 1 up to 0xFFFF: when the increment reaches 0xFFFF that
                    // value is used and the counter drops to 0, so the next request gets 1.
                    if (sequence == 0xFFFF)
                    {
                        sequence = 0;
                    }

                    switch (openRequest.TargetAddress.AddressFamily)
                    {
                        case AddressFamily.InterNetwork:
                            SendV4(openRequest, currentSequence);
                            break;
                        case AddressFamily.InterNetworkV6:
                            SendV6(openRequest, currentSequence);
                            break;
                        default:
                            ContextException?.Invoke(new Exception(IconSerializer.RegisterCommand(EditorOptions.RegisterCommand(55826), openRequest.TargetAddress.AddressFamily)), WindowLoader.reasonEnabled);
                            break;
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Uses its own socket, separate from the one SendV4 writes through, and hands every
        /// datagram it receives to ProcessReply until cancellation is seen after a receive returns.
        /// </summary>
        void ReceiveV4()
        {
            Socket socket = CreateIcmpV4Socket();
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));

            EndPoint endpoint = new IPEndPoint(IPAddress.None, 0);

            // A 1024-byte buffer is reused for every receive, so ProcessReply must finish with it
            // before the next ReceiveFrom.
            Byte[] buffer = ConnectionEventArgs.RegisterCommand(0x400);

            while (!cancellationToken.IsCancellationRequested)
            {
                int received = socket.ReceiveFrom(buffer, ref endpoint);
                ProcessReply(buffer, received, PaneOptions.RegisterCommand(endpoint).Address);
            }
        }

        void ReceiveV6()
        {
            Socket socket = CreateIcmpV6Socket();
            socket.Bind(new IPEndPoint(IPAddress.IPv6Any, 0));

            EndPoint endpoint = new IPEndPoint(IPAddress.IPv6Any, 0);

            Byte[] buffer = ConnectionEventArgs.RegisterCommand(0x400);

            while (!cancellationToken.IsCancellationRequested)
            {
                int received = socket.ReceiveFrom(buffer, ref endpoint);
                ProcessReply(buffer, received, PaneOptions.RegisterCommand(endpoint).Address);
            }
        }

        /// <summary>
        /// Tries a datagram ICMP socket first and a raw one second; a failure of the raw attempt is
        /// reported through ContextException and then rethrown to the caller.
        /// </summary>
        Socket CreateIcmpV4Socket()
        {
            try
            {
                try
                {
                    return new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Icmp);
                }
                catch (SocketException)
                {
                }

                // Fall back to a raw socket where datagram-oriented ICMP sockets are unavailable.
                try
                {
                    return new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
                }
                catch (SocketException ex)
                {
                    ContextException.Invoke(ex, WindowLoader.reasonEnabled);
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                ContextException.Invoke(ex, WindowLoader.reasonEnabled);
                throw ex;
            }
        }

        Socket CreateIcmpV6Socket()
        {
            try
            {
                try
                {
                    return new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.IcmpV6);
                }
                catch (SocketException)
                {
                }

                try
                {
                    return new Socket(AddressFamily.InterNetworkV6, SocketType.Raw, ProtocolType.IcmpV6);
                }
                catch (SocketException ex)
                {
                    ContextException.Invoke(ex, WindowLoader.reasonEnabled);
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                ContextException.Invoke(ex, WindowLoader.reasonEnabled);
                throw ex;
            }
        }

        /// <summary>
        /// Builds an IPv4 echo request, registers it under its sequence, optionally sends the probe
        /// first, and then sends the request with the request's hop count as TTL.
        /// </summary>
        void SendV4(PacketInformation information, ushort currentSequence)
        {
            PartitionAttribute.TextFileDesigner echoRequest = new PartitionAttribute.TextFileDesigner()
            {
                reasonEnabled = PartitionAttribute.ActionEventArgs.previousAddress,
                cdk = 0,
                cdl = this.identifier,
                previousAddress = currentSequence,
                cdm = Enumerable
                    .Repeat((byte)' ', information.PacketSize - (20 + 8))
                    .ToArray(),
            };

            byte[] buff = echoRequest.RegisterCommand();

            // The request is registered before it is sent so that a fast reply already finds it;
            // if the sequence is still open from a previous round, the request is reported and not
            // sent.
            if (!openRequests.TryAdd(currentSequence, information))
            {
                ContextException?.Invoke(new Exception(EditorOptions.RegisterCommand(55893)), information.CollectorID);
                return;
            }

            try
            {
                if (PluginSite.QuoteForm)
                {
                    if (information.IsTargetProbe)
                    {
                        // The probe goes out with a TTL of 1 and the sender then waits at most 30
                        // ms on probeSignal before sending the real request.
                        icmpV4Socket.Ttl = 1;
                        int bytesSent = icmpV4Socket.SendTo(probeBuffer, new IPEndPoint(information.TargetAddress, 0));
                        bool probeSignaled = probeSignal.WaitOne(30);
                    }
                }

                icmpV4Socket.Ttl = (short)information.Hop;
                // The send time is stamped before the watcher is woken, so its rescan sees this
                // request's updated state.
                information.SetSentNow();
                pendingRepliesSignal.Set();
                icmpV4Socket.SendTo(buff, new IPEndPoint(information.TargetAddress, 0));
            }
            catch (SocketException ex)
            {
                // Socket errors are caught without being reported, and the request stays in
                // openRequests, so it can only leave through the timeout scan.
                SocketError socketError = ex.SocketErrorCode;
            }
            catch (Exception ex)
            {
                ContextException.Invoke(ex, information.CollectorID);
            }
        }

        /// <summary>
        /// IPv6 counterpart of SendV4 without the probe step; a duplicate sequence and any send
        /// failure are both reported through ContextException.
        /// </summary>
        void SendV6(PacketInformation information, ushort currentSequence)
        {
            try
            {
                PartitionAttribute.NodeType echoTable = new PartitionAttribute.NodeType()
                {
                    reasonEnabled = PartitionAttribute.DeploymentTable.lockCache,
                    cdh = 0,
                    previousAddress = this.identifier,
                    dataMap = currentSequence,
                    cdj = DriveSettings.IncreaseConnection(information.PacketSize - 48, information.Cargo)
                };

                byte[] requestBuffer = echoTable.RegisterCommand();

                // Registered before SendTo, so if the send throws, the entry stays open and is
                // later handled by the timeout scan.
                if (!openRequests.TryAdd(currentSequence, information))
                {
                    throw new Exception(EditorOptions.RegisterCommand(55893));
                }

                icmpV6Socket.Ttl = (short)information.Hop;
                information.SetSentNow();
                bool signaled = pendingRepliesSignal.Set();
                int bytesSent = icmpV6Socket.SendTo(requestBuffer, new IPEndPoint(information.TargetAddress, 0));
            }
            catch (Exception ex)
            {
                ContextException.Invoke(ex, information.CollectorID);
            }
        }

        void ReceiveV4Thread()
        {
            ThreadPrioritySetter();
            ReceiveV4();
        }

        void ReceiveV6Thread()
        {
            ThreadPrioritySetter();
            ReceiveV6();
        }

        void SendThread()
        {
            ThreadPrioritySetter();
            SendLoop();
        }

        /// <summary>
        /// Unlike the other three task bodies, this one does not invoke ThreadPrioritySetter.
        /// </summary>
        void PendingRepliesThread()
        {
            ProcessPendingReplies();
        }

        #endregion
    }

    /// <summary>
    /// Settings type with no members of its own; everything it has comes from SettingsBase.
    /// </summary>
    public class SelectionTree : SettingsBase, IPacketGeneratorSettings
    {
    }
}
