/*
 * Simulates packet replies by querying an HTTP service. SendPackets sends one GET per packet, with
 * the target address and hop appended to a configured URL. It fills in the reply address and
 * latency, then queues the packet in a sorted list keyed by the UTC tick at which it should be
 * answered. A long-running loop, started by Start, raises OnPacketResponse for each due entry and
 * removes it. It then sleeps until the earliest remaining deadline or until SendPackets signals.
 * Start must run before SendPackets, because the HTTP client is created there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    public class ConfigContext : IPacketGenerator
    {
        public const string reasonEnabled = "SimulatorPacketGen";
        private decimal packetsSent;
        private Action threadPrioritySetter;

        /// <summary>
        /// Packets waiting to be answered, keyed by due time in UTC ticks; keys must be unique, and
        /// both the loop and SendPackets lock this list before touching it.
        /// </summary>
        private readonly SortedList<long, PacketInformation> pendingResponses = new SortedList<long, PacketInformation>();
        private readonly AutoResetEvent responseSignal = new AutoResetEvent(false);

        public static string AttachView()
        {
            // The base URL is read as a string from a settings object, under the key EditorOptions
            // returns for the given number; SendPackets replaces a null result with an empty
            // string.
            return ConditionService.RegisterCommand.Value<string>(EditorOptions.RegisterCommand(57204));
        }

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

        private class JsonReply
        {
            public string ip;

            /// <summary>
            /// Stays NaN when the JSON has no latency, which later makes the packet wait its full
            /// Timeout.
            /// </summary>
            public float latency = Single.NaN;
        }

        public event System.EventHandler<PacketInformation> OnPacketResponse;

        public event AspectLayout ContextException;

        private System.Net.Http.HttpClient httpClient;
        private CancellationToken cancellationToken;
        /// <summary>
        /// Latency value the service uses to mean no reply; it is compared exactly.
        /// </summary>
        private const float TimeoutLatency = -32768f;

        public void Start()
        {
            // Raises the default per-host connection limit so that requests from overlapping
            // SendPackets calls can run at once.
            ServicePointManager.DefaultConnectionLimit = 100;
            httpClient = new System.Net.Http.HttpClient();

            isStarted = true;
            cancellationSource = new CancellationTokenSource();
            this.cancellationToken = cancellationSource.Token;

            // The loop checks the token captured above, so Stop's Cancel ends it only after its
            // current wait returns.
            System.Threading.Tasks.Task.Factory.StartNew(LoadEmulator, TaskCreationOptions.LongRunning);
        }

        public void EnsureStarted()
        {
            if (isStarted == false)
            {
                Start();
            }
        }

        private bool isStarted;
        private CancellationTokenSource cancellationSource = new CancellationTokenSource();

        public void Stop()
        {
            if (isStarted == false)
            {
                return;
            }

            // A later Start creates a new client and a new cancellation source, so the service can
            // be restarted.
            httpClient.Dispose();

            isStarted = false;
            cancellationSource.Cancel();
        }

        private void LoadEmulator()
        {
            CancellationToken token = cancellationToken;
            while (!token.IsCancellationRequested)
            {
                TimeSpan delay;
                long tickTime = DateTime.UtcNow.Ticks;

                lock (pendingResponses)
                {
                    // Walks backwards so that RemoveAt does not shift indices still to be visited;
                    // handlers run while the lock is held.
                    for (int i = pendingResponses.Keys.Count - 1; i >= 0; i--)
                    {
                        if (pendingResponses.Keys[i] <= tickTime)
                        {
                            PacketInformation r = pendingResponses.Values[i];

                            if (OnPacketResponse != null)
                            {
                                OnPacketResponse(this, r);
                            }

                            pendingResponses.RemoveAt(i);
                        }
                    }

                    // Keys are sorted ascending, so index 0 is the earliest remaining deadline.
                    if (0 < pendingResponses.Count)
                    {
                        // Find the next command to respond to. 
                        delay = TimeSpan.FromTicks(pendingResponses.Keys[0] - tickTime);
                    }
                    else
                    {
                        // Arbitrary delay to keep us from thrashing things. 
                        delay = TimeSpan.FromSeconds(2);
                    }
                }

                // Wakes early when SendPackets sets the signal, so newly queued deadlines that may
                // be earlier are picked up; the return value is not used.
                bool r2 = responseSignal.WaitOne(delay);
            }
        }

        /// <summary>
        /// Because this is async void, exceptions never reach the caller and are reported only
        /// through ContextException; packets are sent one at a time, each awaited before the next.
        /// </summary>
        public async void SendPackets(params PacketInformation[] packetRequests)
        {
            try
            {
                foreach (var pr in packetRequests)
                {
                    TimeSpan delay;

                    try
                    {
                        var uriBuilder = new UriBuilder(ConfigContext.AttachView() ?? "");
                        string extraParams = String.Format(@"ip={0}&hop={1}", pr.TargetAddress, pr.Hop);
                        // Query includes the leading '?', so a length over one means the URL
                        // already has parameters; e.g. '?a=1' becomes 'a=1&ip=...&hop=...'.
                        if (uriBuilder.Query != null && uriBuilder.Query.Length > 1)
                            uriBuilder.Query = uriBuilder.Query.Substring(1) + "&" + extraParams;
                        else
                            uriBuilder.Query = extraParams;

                        var json = await httpClient.GetStringAsync(uriBuilder.Uri);
                        JsonReply reply = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonReply>(json);

                        float latency = reply.latency;
                        if (latency == ConfigContext.TimeoutLatency)
                        {
                            pr.SetDidTimeout();
                        }
                        else
                        {
                            // Parse throws on a missing or malformed ip; the general catch then
                            // reports the error, and the null ReplyAddress check below marks the
                            // packet as timed out.
                            IPAddress replyAddress = IPAddress.Parse(reply.ip);

                            pr.SetReplyAddress(replyAddress);
                            pr.SetLatency(latency);
                        }
                    }
                    catch (WebException)
                    { // Trap but do not retry
                        pr.SetDidTimeout();
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        if (ContextException != null)
                        {
                            ContextException(ex, pr.CollectorID);
                        }
                    }

                    // Covers every path that left no reply address, including cancellation and
                    // parse failures.
                    if (pr.ReplyAddress == null)
                    {
                        pr.SetDidTimeout();
                    }

                    // Timed-out packets and packets with no latency wait their own Timeout;
                    // otherwise the latency is read as milliseconds, e.g. 25 gives a due time
                    // 250,000 ticks from now.
                    delay = pr.IsTimeout || Double.IsNaN(pr.Latency) ? pr.Timeout : TimeSpan.FromMilliseconds(pr.Latency);
                    long tickTime = DateTime.UtcNow.Ticks + delay.Ticks;
                    lock (pendingResponses)
                    {
                        // Probes upward to a free key, so with N collisions the entry is answered
                        // N ticks late.
                        while (pendingResponses.ContainsKey(tickTime))
                        {
                            tickTime++;
                        }

                        pendingResponses.Add(tickTime, pr);
                    }
                }

                // Signalled once after all packets are queued, not once per packet.
                responseSignal.Set();
            }
            catch (Exception ex)
            {
                if (ContextException != null)
                {
                    // The error is reported against the first packet's collector, or against null
                    // when the array is empty.
                    PacketInformation first = packetRequests.FirstOrDefault();
                    ContextException(ex, first == null ? null : first.CollectorID);
                }
            }
        }
    }
}
