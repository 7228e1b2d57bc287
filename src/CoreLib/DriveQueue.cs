using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Remoting;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    /// <summary>
    /// Server collector: one trace session of one target. Its IconService sends the probes
    /// through the generator manager and builds routes, hops and latencies into Entities; status
    /// changes and hops are raised as the collector events.
    /// </summary>
    public class DriveQueue
    {
        private readonly ToolboxInvoker server;
        private readonly BookmarkDesigner packetGenerator;
        private readonly IServerTransport transport;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly Dictionary<int, HostEvents> hostEvents = new Dictionary<int, HostEvents>();
        private IconService iconService;
        private CollectorStatus status = CollectorStatus.Uninitialized;
        private TimeSpan traceInterval;
        private int traceNumber;

        public event Action<ICollectorStatusEventArgs, DriveQueue> SelectEmulator;
        public event WindowConverter StatusChanged;
        public event StubOptions TraceHopEvent;
        public event TreeNodeAttribute TraceIntervalChanged;
        public event ComponentCollection SampleSetCompleted;

        public DriveQueue(ToolboxInvoker server, BookmarkDesigner packetGenerator, IServerTransport transport, CollectorMode mode, string collectorID = null, long dbID = 0L)
        {
            this.server = server;
            this.packetGenerator = packetGenerator;
            this.transport = transport;
            Mode = mode;
            CollectorID = collectorID ?? Guid.NewGuid().ToString();
            DbID = dbID;
            Settings = new CollectorSettings();
        }

        public string CollectorID { get; private set; }
        public long DbID { get; private set; }
        public CollectorMode Mode { get; private set; }
        public string SessionID { get; set; }
        public string SentinelID { get; set; }
        public long HubSentinelID { get; set; }
        public string MagnetoID { get; set; }
        public string OriginalTarget { get; set; }
        public DateTime FirstStartedAt { get; private set; }
        public string ConfigurationID { get; private set; }
        public CollectorSettings Settings { get; set; }
        public ConditionContext Entities { get; } = new ConditionContext();
        public Hosts Hosts { get; } = new Hosts();
        public List<RegistryTree> RecentRoutes { get; } = new List<RegistryTree>();
        public bool FinalHopOnly { get; set; }
        public IHost TargetHost => Hosts.TargetHost;
        public CollectorStatus Status => status;

        public TimeSpan TraceInterval
        {
            get { return traceInterval; }
            set { SetTraceInterval(value); }
        }

        public void SetConfiguration(string configID)
        {
            ConfigurationID = configID;
        }

        public string GetConfigurationID()
        {
            return ConfigurationID;
        }

        /// <summary>
        /// Sets the target (address and name) before the first start.
        /// </summary>
        public void SetTarget(string originalTarget, IPAddress address)
        {
            OriginalTarget = originalTarget;
            FileSite target = Hosts.GetOrAddHost(null, originalTarget, address, string.Empty, null);
            Hosts.SetTargetHost(target);
        }

        public void SetTraceInterval(TimeSpan interval)
        {
            traceInterval = interval;
            TraceIntervalChanged?.Invoke(new TraceIntervalChangedArgs { CollectorID = CollectorID, Interval = interval });
        }

        public TimeSpan GetTraceInterval()
        {
            return traceInterval;
        }

        public CollectorStatus GetStatus()
        {
            return status;
        }

        /// <summary>
        /// Starts (or resumes) tracing: the first trace goes out now, each next one a trace
        /// interval later until Pause or Close.
        /// </summary>
        public CollectorStatus Start()
        {
            if (status == CollectorStatus.Running || status == CollectorStatus.Closed)
            {
                return status;
            }
            bool first = FirstStartedAt == default(DateTime);
            if (first)
            {
                FirstStartedAt = DateTime.UtcNow;
            }
            if (iconService == null)
            {
                iconService = new IconService(Entities, Hosts, RecentRoutes, packetGenerator, CollectorID, null,
                    () => traceInterval, () => status, () => Settings, () => FinalHopOnly, cancellation.Token, () => Interlocked.Increment(ref traceNumber));
                iconService.aza = args => TraceHopEvent?.Invoke(args);
                iconService.RegisterCommand += (sampleSet, createdNewRoute) => SampleSetCompleted?.Invoke(sampleSet, createdNewRoute);
                iconService.IncreaseConnection += e => { };
                packetGenerator.AddCollector(CollectorID, iconService.CloneStream);
            }
            SetStatus(CollectorStatus.Running, CollectorAction.Started, first);
            packetGenerator.ShowIcon(iconService.SaveFunction(true));
            return status;
        }

        /// <summary>
        /// No new trace is scheduled; answers to probes already out still arrive.
        /// </summary>
        public CollectorStatus Pause()
        {
            if (status == CollectorStatus.Running)
            {
                SetStatus(CollectorStatus.Paused, CollectorAction.Paused, false);
            }
            return status;
        }

        public CollectorStatus Close(bool allCollectorsClosing)
        {
            if (status != CollectorStatus.Closed)
            {
                iconService?.ShowIcon();
                packetGenerator.RemoveCollector(CollectorID);
                cancellation.Cancel();
                SetStatus(CollectorStatus.Closed, CollectorAction.Closed, false);
            }
            return status;
        }

        public IHost GetHost(int hostID)
        {
            return Hosts.GetHostByHostID(hostID);
        }

        /// <summary>
        /// The host's event source; hops of that host are relayed to it.
        /// </summary>
        public IHostEvents GetHostEvents(int hostID)
        {
            lock (hostEvents)
            {
                if (!hostEvents.TryGetValue(hostID, out HostEvents events))
                {
                    events = new HostEvents(hostID, transport);
                    hostEvents[hostID] = events;
                    TraceHopEvent += args =>
                    {
                        if (args.HostID == hostID)
                        {
                            events.HandleHop(args);
                        }
                    };
                }
                return events;
            }
        }

        private void SetStatus(CollectorStatus newStatus, CollectorAction action, bool firstTimeStarted)
        {
            status = newStatus;
            var args = new CollectorStatusEventArgs { CollectorID = CollectorID, Action = action, NewStatus = newStatus, FirstTimeStarted = firstTimeStarted };
            StatusChanged?.Invoke(args);
            SelectEmulator?.Invoke(args, this);
        }
    }
}
