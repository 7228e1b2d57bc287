using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Remoting;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Persistence;
using Seldevel.Settings;

namespace CoreLib
{
    /// <summary>
    /// Server collector: one trace session of one target. Its IconService sends the probes
    /// through the generator manager and builds routes, hops and latencies into Entities; status
    /// changes, hops and finished traces are raised as the collector events. ShowIcon is the
    /// attached session store (null until one is attached); AggregateRequests its aggregation
    /// store.
    /// </summary>
    [HasSurrogateType(typeof(CollectorProxy))]
    public class Collector : RemotableService, ICollector
    {
        private readonly IPingServer server;
        private readonly BookmarkDesigner packetGenerator;
        private readonly IServerTransport transport;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly Dictionary<int, HostEvents> hostEvents = new Dictionary<int, HostEvents>();
        private readonly Dictionary<int, bool> hostAlerts = new Dictionary<int, bool>();
        private IconService iconService;
        private CollectorStatus status = CollectorStatus.Uninitialized;
        private CollectorStatus statusBeforeAdminPause = CollectorStatus.Paused;
        private SessionPersistenceMode persistenceMode = SessionPersistenceMode.AdHoc;
        private DynamicDnsMode dynamicDnsMode;
        private TimeSpan traceInterval;
        private int traceNumber;

        public event Action<ICollectorStatusEventArgs, Collector> SelectEmulator;
        public event CollectorStatusEventHandler StatusChanged;
        public event TraceHopEventHandler TraceHopEvent;
        public event TraceIntervalChangedEventHandler TraceIntervalChanged;
        /// <summary>
        /// A new trace went out.
        /// </summary>
        public event EditorSet ResolveSolution;
        /// <summary>
        /// A trace finished: TraceDate names its sample set, HostID the target.
        /// </summary>
        public event QueueToken SearchProcess;
        /// <summary>
        /// Trace errors (probes, replies, scheduling).
        /// </summary>
        public event Action<Exception> DetachConfig;
        /// <summary>
        /// Session-store errors.
        /// </summary>
        public event Action<Exception> DisposeWindow;
        public event ConfigurationChangedEventHandler ConfigurationChanged;
        public event FinalHopOnlyChangedEventHandler FinalHopOnlyChanged;
        /// <summary>
        /// The persistence mode changed, so the session's squad row is due again.
        /// </summary>
        public event Action<Collector> JoinCondition;
        public event Action<Collector, Host> HostCreated;
        public event Action<Collector, Hosts> OnHostsLoaded;
        public event HostHasAlertChangedEventHandler HostHasAlertChanged;
        public event PersistenceModeChangedEventHandler PersistenceModeChanged;
        public event DynamicDnsModeChangedEventHandler DynamicDnsModeChanged;
        public event CommentsChangedEventHandler CommentsChanged;
        public event HostNameChangedEventHandler HostNameChanged;
        public event TargetHostChangedEventHandler TargetHostChanged;
        public event CustomColumnChangedEventHandler CustomColumnChanged;
        public event Action<string> UINotice;

        /// <summary>
        /// The finished-trace event under the name the alert actions use.
        /// </summary>
        public event QueueToken TraceCompleteEvent
        {
            add { SearchProcess += value; }
            remove { SearchProcess -= value; }
        }

        /// <summary>
        /// sessionID names the stored session (a new one when empty), hubSessionID its hub copy.
        /// </summary>
        public Collector(IPingServer server, BookmarkDesigner packetGenerator, IServerTransport transport, CollectorMode mode, string sessionID = null, long hubSessionID = 0L)
            : base(transport, null, false)
        {
            this.server = server;
            this.packetGenerator = packetGenerator;
            this.transport = transport;
            aya = mode;
            SessionID = string.IsNullOrEmpty(sessionID) ? Guid.NewGuid().ToString() : sessionID;
            CloneStream = hubSessionID;
            Settings = new CollectorSettings();
            Hosts.HostAdded += host =>
            {
                Persist(session => session.AttachView(host));
                HostCreated?.Invoke(this, host);
            };
            Hosts.HostNameResolved += OnHostNameResolved;
            // The client proxy (CollectorProxy) subscribes these events by numeric ID.
            AnswerAs(74241, nameof(TargetHostChanged));
            AnswerAs(82049, nameof(HostHasAlertChanged));
            AnswerAs(82088, nameof(PersistenceModeChanged));
            AnswerAs(82133, nameof(DynamicDnsModeChanged));
            AnswerAs(82176, nameof(HostNameChanged));
            AnswerAs(74462, nameof(TraceHopEvent));
            AnswerAs(82207, nameof(StatusChanged));
            AnswerAs(82234, nameof(CommentsChanged));
            AnswerAs(82265, nameof(ConfigurationChanged));
            AnswerAs(82306, nameof(TraceIntervalChanged));
            AnswerAs(82347, nameof(FinalHopOnlyChanged));
            AnswerAs(82386, nameof(UINotice));
            AnswerAs(82403, nameof(CustomColumnChanged));
        }

        public string CollectorID => ContractID;
        public string SessionID { get; set; }
        public string SentinelID { get; set; }
        public long HubSentinelID { get; set; }
        public string MagnetoID { get; set; }
        public string OriginalTarget { get; set; }
        public DateTime FirstStartedAt { get; set; }
        public DateTime StoppedAt { get; set; }
        public string ConfigurationID { get; private set; }
        public string ConfigurationName { get; private set; }
        public CollectorSettings Settings { get; set; }
        public ConditionContext Entities { get; } = new ConditionContext();
        public Hosts Hosts { get; } = new Hosts();
        public bool FinalHopOnly { get; set; }
        public bool RequiresImportToStart { get; set; }
        public bool EntireDataAggregationRequired { get; set; }
        public DomainResolver AggregateRequests { get; set; }
        public IHost TargetHost => Hosts.TargetHost;
        public bool IsTracingFullRoute => !FinalHopOnly;

        /// <summary>
        /// A closed collector cannot start again.
        /// </summary>
        public bool RequiresResetToStart => status == CollectorStatus.Closed;

        /// <summary>
        /// Set without events (restored and imported collectors).
        /// </summary>
        public CollectorStatus Status
        {
            get { return status; }
            set { status = value; }
        }

        /// <summary>
        /// Local, Magneto or Sentinel.
        /// </summary>
        public CollectorMode aya { get; private set; }

        /// <summary>
        /// The hub's ID of this session.
        /// </summary>
        public long CloneStream { get; set; }

        /// <summary>
        /// Fed by the hub rather than by its own probes.
        /// </summary>
        public bool ReplaceNode => aya == CollectorMode.Magneto;

        /// <summary>
        /// The target host.
        /// </summary>
        public Host ReduceControl => Hosts.TargetHost;

        /// <summary>
        /// The attached session store.
        /// </summary>
        public PackageService ShowIcon { get; private set; }

        /// <summary>
        /// The collector's trace settings (those of its configuration).
        /// </summary>
        public CollectorSettings IncreaseConnection => Settings;

        /// <summary>
        /// Name lookups of new hosts.
        /// </summary>
        public ComponentFactory ProcessResource => StreamManager.reasonEnabled;

        /// <summary>
        /// The recent routes, most recent last; the trimmer keeps them.
        /// </summary>
        public List<RegistryTree> axb { get; } = new List<RegistryTree>();

        /// <summary>
        /// Open sample-range requests; the trimmer keeps the samples they still need.
        /// </summary>
        public List<SampleRangeRequest> ayd { get; } = new List<SampleRangeRequest>();

        public TimeSpan TraceInterval
        {
            get { return traceInterval; }
            set { SetTraceInterval(value); }
        }

        /// <summary>
        /// The stored session ID.
        /// </summary>
        public string DisconnectCondition()
        {
            return SessionID;
        }

        /// <summary>
        /// The stored session ID.
        /// </summary>
        public string SearchStore()
        {
            return SessionID;
        }

        /// <summary>
        /// True when this collector holds the session.
        /// </summary>
        public bool RegisterCommand(string sessionID)
        {
            return SessionID == sessionID;
        }

        #region Session store

        /// <summary>
        /// Attaches the session store; its modes become the collector's.
        /// </summary>
        public void InsertToolbar(PackageService session)
        {
            ShowIcon = session;
            if (session != null)
            {
                persistenceMode = session.PersistenceMode;
                dynamicDnsMode = session.DynamicDnsMode;
            }
        }

        /// <summary>
        /// Restores a stored session: attaches it, takes its IDs, target text and final-hop mode and
        /// loads its hosts.
        /// </summary>
        public void TestStub(PackageService session)
        {
            InsertToolbar(session);
            SessionID = session.SessionID;
            CloneStream = session.HubSessionID;
            SentinelID = session.SentinelID;
            HubSentinelID = session.HubSentinelID;
            MagnetoID = session.MagnetoID;
            OriginalTarget = session.OriginalTarget;
            FinalHopOnly = session.FinalHopOnly;
            Persist(store => store.DetachActivator(Hosts));
            OnHostsLoaded?.Invoke(this, Hosts);
        }

        /// <summary>
        /// Resumes a pending aggregation of the stored samples in the background.
        /// </summary>
        public void QuoteVector(ActivityScope activity)
        {
            if (AggregateRequests == null)
            {
                return;
            }
            AggregateRequests.ReplaceNode = activity;
            EntireDataAggregationRequired = true;
            Task.Run(() => ProcessSampleSetAggregation(null)).ContinueWith(t => DetachConfig?.Invoke(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        public void ProcessSampleSetAggregation(ProgressInfo progressInfo = null)
        {
            if (AggregateRequests == null)
            {
                return;
            }
            progressInfo?.UpdateProgress(0f, null);
            AggregateRequests.ProcessResource(SessionID, GetDataTemporals().Start, Settings.AggregationBucketSize, Entities, Hosts, () => status);
            EntireDataAggregationRequired = false;
            progressInfo?.UpdateProgress(100f, null);
        }

        public bool RequiresEntireDataAggregation()
        {
            return EntireDataAggregationRequired;
        }

        public Task<SessionPersistenceMode> GetPersistenceModeAsync()
        {
            return Task.FromResult(GetPersistenceMode());
        }

        public SessionPersistenceMode GetPersistenceMode()
        {
            return ShowIcon?.PersistenceMode ?? persistenceMode;
        }

        public Task SetPersistenceMode(SessionPersistenceMode newMode)
        {
            SessionPersistenceMode oldMode = GetPersistenceMode();
            persistenceMode = newMode;
            Persist(session => session.InsertToolbar(newMode));
            if (oldMode != newMode)
            {
                PersistenceModeChanged?.Invoke(new SessionPersistenceModeChangedEventArgs { OldMode = oldMode, NewMode = newMode });
                JoinCondition?.Invoke(this);
            }
            return Task.CompletedTask;
        }

        public void SetDynamicDnsMode(DynamicDnsMode newMode)
        {
            DynamicDnsMode oldMode = ShowIcon?.DynamicDnsMode ?? dynamicDnsMode;
            dynamicDnsMode = newMode;
            Persist(session => session.SaveFunction(newMode));
            DynamicDnsModeChanged?.Invoke(new SessionDynamicDnsModeChangedEventArgs { OldMode = oldMode, NewMode = newMode });
        }

        public bool HasBeenPersisted()
        {
            return ShowIcon != null && ShowIcon.PersistenceMode != SessionPersistenceMode.AdHoc;
        }

        /// <summary>
        /// Writes every sample set, route and host held in memory to the session store.
        /// </summary>
        public void PersistEntities(string progressLoaderID)
        {
            lock (Entities)
            {
                Persist(session => session.SearchStore(Entities, Hosts, true));
            }
        }

        /// <summary>
        /// Loads the stored samples of the range (plus extraSamplesBefore earlier ones) when they
        /// are not in memory; the request keeps them from the trimmer for a while.
        /// </summary>
        public void EnsureSampleRangeLoaded(DateTime startTime, DateTime endTime, int extraSamplesBefore = 0, int maxSamplesToLoad = -1)
        {
            lock (ayd)
            {
                ayd.Add(new SampleRangeRequest { DateRequested = DateTime.UtcNow, LoadedTo = startTime });
            }
            if (ShowIcon != null && (Entities.SampleSets.Count == 0 || startTime < Entities.RegisterCommand))
            {
                Persist(session => session.DetachConfig(Entities, Hosts, startTime, endTime, extraSamplesBefore, maxSamplesToLoad));
            }
        }

        /// <summary>
        /// First and last sample time: the stored range when a session is attached, else the
        /// samples in memory.
        /// </summary>
        public IDateTimeRange GetDataTemporals()
        {
            DateTime start = default(DateTime), end = default(DateTime);
            if (ShowIcon != null)
            {
                Persist(session => session.DetachForm(Entities, Hosts, out start, out end));
            }
            lock (Entities)
            {
                if (Entities.SampleSets.Count > 0)
                {
                    if (start == default(DateTime) || Entities.RegisterCommand < start)
                    {
                        start = Entities.RegisterCommand;
                    }
                    if (Entities.IncreaseConnection > end)
                    {
                        end = Entities.IncreaseConnection;
                    }
                }
            }
            return new DateTimeRange(start, end);
        }

        private void Persist(Action<PackageService> write)
        {
            PackageService session = ShowIcon;
            if (session == null)
            {
                return;
            }
            try
            {
                write(session);
            }
            catch (Exception e)
            {
                DisposeWindow?.Invoke(e);
            }
        }

        #endregion

        #region Configuration and interval

        public void SetConfiguration(string configID)
        {
            ConfigurationID = configID;
            if (server?.GetConfiguration(configID) is ServerConfiguration configuration)
            {
                Settings = configuration.Engine;
                ConfigurationName = configuration.Name;
            }
            ConfigurationChanged?.Invoke(new ConfigurationChangedArgs { CollectorID = CollectorID, ConfigurationID = configID, ConfigurationName = ConfigurationName });
        }

        public string GetConfigurationID()
        {
            return ConfigurationID;
        }

        public Task<string> GetConfigurationIDAsync()
        {
            return Task.FromResult(ConfigurationID);
        }

        public string GetConfigurationName()
        {
            return ConfigurationName;
        }

        public Task<string> GetConfigurationNameAsync()
        {
            return Task.FromResult(ConfigurationName);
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

        public Task<TimeSpan> GetTraceIntervalAsync()
        {
            return Task.FromResult(traceInterval);
        }

        public bool IsTracingToFullRoute()
        {
            return IsTracingFullRoute;
        }

        /// <summary>
        /// Full route or final hop only from the next trace on; a comment annotates the change.
        /// </summary>
        public void AdjustRoute(bool showFullRoute, CommentToken comment = null)
        {
            bool changed = FinalHopOnly == showFullRoute;
            FinalHopOnly = !showFullRoute;
            if (comment != null)
            {
                UpdateComment(comment, CommentAction.Create);
            }
            if (changed)
            {
                FinalHopOnlyChanged?.Invoke(new FinalHopOnlyChangedArgs { CollectorID = CollectorID, FinalHopOnly = FinalHopOnly });
            }
        }

        public string GetSentinelName()
        {
            if (aya == CollectorMode.Local || server == null)
            {
                return string.Empty;
            }
            return server.GetSentinelInfo(HubSentinelID).Result?.Info?.Name ?? SentinelID;
        }

        public Task<string> GetSentinelNameAsync()
        {
            return Task.Run(() => GetSentinelName());
        }

        #endregion

        #region Target and status

        /// <summary>
        /// Sets the target: the text it was given as, its address and name.
        /// </summary>
        public void SplitEditor(string targetDescription, IPAddress address, string hostName)
        {
            OriginalTarget = targetDescription;
            Host target = Hosts.GetOrAddHost(string.IsNullOrEmpty(hostName) ? ProcessResource : null, hostName ?? string.Empty, address, string.Empty, null);
            Hosts.SetTargetHost(target);
            TargetHostChanged?.Invoke(new TargetHostChangedArgs { CollectorID = CollectorID, HostID = target.HostID, IPAddress = address });
        }

        public string GetOriginalTargetWithAlias()
        {
            string alias = ReduceControl?.AliasName;
            return string.IsNullOrEmpty(alias) ? OriginalTarget : OriginalTarget + EditorOptions.RegisterCommand(1743) + alias;
        }

        public CollectorStatus GetStatus()
        {
            return status;
        }

        public Task<CollectorStatus> GetStatusAsync()
        {
            return Task.FromResult(status);
        }

        /// <summary>
        /// Starts (or resumes) tracing: the first trace goes out now, each next one a trace
        /// interval later until Pause or Close.
        /// </summary>
        public CollectorStatus Start()
        {
            if (RequiresImportToStart)
            {
                throw new RequiresImportToStartException();
            }
            if (status == CollectorStatus.Running || status == CollectorStatus.Closed || status == CollectorStatus.AdminPaused)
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
                iconService = new IconService(Entities, Hosts, axb, packetGenerator, CollectorID, ProcessResource,
                    () => traceInterval, () => status == CollectorStatus.Running ? CollectorStatus.Running : CollectorStatus.Paused,
                    () => Settings, () => FinalHopOnly, cancellation.Token, () => Interlocked.Increment(ref traceNumber));
                iconService.aza = OnTraceHop;
                iconService.ayz = args =>
                {
                    ((AspectToken)args).CollectorID = CollectorID;
                    ResolveSolution?.Invoke(args);
                };
                iconService.RegisterCommand += OnSampleSetCompleted;
                iconService.IncreaseConnection += e => DetachConfig?.Invoke(e);
                packetGenerator.AddCollector(CollectorID, iconService.CloneStream, () => status == CollectorStatus.Running);
            }
            SetStatus(CollectorStatus.Running, CollectorAction.Started, first);
            packetGenerator.ShowIcon(iconService.SaveFunction(true));
            return status;
        }

        /// <summary>
        /// No new trace goes out; answers to probes already out still arrive.
        /// </summary>
        public CollectorStatus Pause()
        {
            if (status == CollectorStatus.Running)
            {
                SetStatus(CollectorStatus.Paused, CollectorAction.Paused, false);
                packetGenerator.CancelSchedule(CollectorID);
            }
            return status;
        }

        /// <summary>
        /// disable true holds the collector in AdminPaused; false gives it back the status it had.
        /// </summary>
        public CollectorStatus AdminAppropriation(bool disable)
        {
            if (disable && status != CollectorStatus.AdminPaused && status != CollectorStatus.Closed)
            {
                statusBeforeAdminPause = status;
                packetGenerator.CancelSchedule(CollectorID);
                SetStatus(CollectorStatus.AdminPaused, CollectorAction.Paused, false);
            }
            else if (!disable && status == CollectorStatus.AdminPaused)
            {
                SetStatus(CollectorStatus.Paused, CollectorAction.Paused, false);
                if (statusBeforeAdminPause == CollectorStatus.Running)
                {
                    Start();
                }
            }
            return status;
        }

        public CollectorStatus Close(bool allCollectorsClosing)
        {
            if (status != CollectorStatus.Closed)
            {
                iconService?.ShowIcon();
                packetGenerator.CancelSchedule(CollectorID);
                packetGenerator.RemoveCollector(CollectorID);
                cancellation.Cancel();
                StoppedAt = DateTime.UtcNow;
                SetStatus(CollectorStatus.Closed, CollectorAction.Closed, false);
            }
            return status;
        }

        private void SetStatus(CollectorStatus newStatus, CollectorAction action, bool firstTimeStarted)
        {
            status = newStatus;
            var args = new CollectorStatusEventArgs { CollectorID = CollectorID, Action = action, NewStatus = newStatus, FirstTimeStarted = firstTimeStarted };
            StatusChanged?.Invoke(args);
            SelectEmulator?.Invoke(args, this);
        }

        private void OnTraceHop(ITraceEventArgs args)
        {
            TraceHopEvent?.Invoke(args);
            HostEvents events;
            lock (hostEvents)
            {
                hostEvents.TryGetValue(args.HostID, out events);
            }
            events?.HandleHop(args);
        }

        /// <summary>
        /// A finished trace: stored, its route kept, and announced.
        /// </summary>
        private void OnSampleSetCompleted(ComponentTree sampleSet, bool createdNewRoute)
        {
            if (createdNewRoute)
            {
                Persist(session => session.ReplaceNode(sampleSet.RegisterCommand, Entities, Hosts));
            }
            Persist(session => session.SearchProcess(sampleSet, Entities, Hosts));
            Host target = Hosts.TargetHost;
            var args = new PluginLoader(CollectorID, target?.HostID ?? 0, sampleSet.TraceDatime)
            {
                TraceComplete = true,
                TraceInterval = sampleSet.TraceInterval,
                TraceNumber = sampleSet.TraceNumber,
                RouteHosts = sampleSet.RegisterCommand.Hosts.GetHostIDs()
            };
            if (target != null && sampleSet.RegisterCommand.Hosts.TryGetHopNumber(target, out ushort hop))
            {
                args.HopNumber = hop;
                args.Latency = sampleSet.QuoteForm(target);
            }
            SearchProcess?.Invoke(args);
        }

        /// <summary>
        /// Passes the message to the clients' notices; true when a client listens.
        /// </summary>
        public bool ReportError(string message)
        {
            Action<string> notice = UINotice;
            notice?.Invoke(message);
            return notice != null;
        }

        public bool ListRegistry(string message)
        {
            return ReportError(message);
        }

        #endregion

        #region Hosts

        public IHost GetTargetHost()
        {
            return Hosts.TargetHost;
        }

        public IHost GetHost(int hostID)
        {
            return Hosts.GetHostByHostID(hostID);
        }

        public IHost[] GetHosts(int[] hostIDs)
        {
            return hostIDs.Select(id => (IHost)Hosts.GetHostByHostID(id)).ToArray();
        }

        /// <summary>
        /// The ID of the host with the address, -1 when there is none.
        /// </summary>
        public int FindHostByIP(IPAddress ip)
        {
            Host host = Hosts.GetHosts().FirstOrDefault(h => h.HostID > 0 && h.QuoteForm(ip));
            return host?.HostID ?? -1;
        }

        public bool HostHasAlert(int hostID)
        {
            lock (hostAlerts)
            {
                return hostAlerts.TryGetValue(hostID, out bool hasAlert) && hasAlert;
            }
        }

        public void SetHostHasAlert(int hostID, bool hasAlert)
        {
            lock (hostAlerts)
            {
                hostAlerts[hostID] = hasAlert;
            }
            HostHasAlertChanged?.Invoke(new HostHasAlertChangedArgs { HostID = hostID, HasAlert = hasAlert });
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
                }
                return events;
            }
        }

        public void ReResolveDnsName(int hostID)
        {
            Host host = Hosts.GetHostByHostID(hostID);
            if (host != null)
            {
                Hosts.ResolveName(ProcessResource, host);
            }
        }

        public void RenameHost(int hostID, string newName)
        {
            Host host = Hosts.GetHostByHostID(hostID);
            if (host == null)
            {
                return;
            }
            host.AliasName = newName;
            OnHostNameResolved(host);
        }

        private void OnHostNameResolved(Host host)
        {
            Persist(session => session.AttachView(host));
            var args = new BuilderType(host) { CollectorID = CollectorID };
            HostNameChanged?.Invoke(args);
            HostEvents events;
            lock (hostEvents)
            {
                hostEvents.TryGetValue(host.HostID, out events);
            }
            events?.NameResolvedHandler(args);
        }

        public void SetCustomValue(int hostID, string key, string val)
        {
            Host host = Hosts.GetHostByHostID(hostID);
            if (host == null)
            {
                return;
            }
            host.ShowIcon(key, val);
            Persist(session => session.AttachView(host));
            CustomColumnChanged?.Invoke();
        }

        public string GetCustomValue(int hostID, string key)
        {
            return Hosts.GetHostByHostID(hostID)?.InsertToolbar(key);
        }

        public bool IsUsingCustomColumnValues()
        {
            return Hosts.GetHosts().Any(h => h.DisconnectCondition());
        }

        #endregion

        #region Comments

        public IList<IComment> GetComments()
        {
            return Entities.Comments.SaveFunction<IComment>(comment => !comment.Deleted);
        }

        /// <summary>
        /// Create adds the comment (with a new ID); another action edits the existing one.
        /// </summary>
        public IComment UpdateComment(IComment comment, CommentAction action)
        {
            CommentToken result;
            if (action == CommentAction.Create || !Entities.Comments.SearchStore(comment.CommentID))
            {
                result = Entities.Comments.ProcessResource(comment.Date, comment.Contents);
            }
            else
            {
                result = Entities.Comments.SearchProcess(comment.CommentID, comment.Contents);
            }
            Persist(session => session.FreeFunction(result));
            CommentsChanged?.Invoke(new CommentChangedArgs { Comment = result, Action = action });
            return result;
        }

        /// <summary>
        /// The comment nearest to date, null when none lies within maxDiffMinutes.
        /// </summary>
        public IComment GetComment(DateTime date, double maxDiffMinutes)
        {
            return Entities.Comments.SaveFunction(comment => !comment.Deleted && Math.Abs((comment.Date - date).TotalMinutes) <= maxDiffMinutes)
                .OrderBy(comment => Math.Abs((comment.Date - date).Ticks))
                .FirstOrDefault();
        }

        #endregion

        #region Statistics

        public IDataPointBuckets GetDataPointBuckets(int hostID, DateTime startTime, DateTime endTime, long ticksPerPoint, bool includeJitter)
        {
            return ControlSettings.RegisterCommand(this, Entities, hostID, startTime, endTime, ticksPerPoint, includeJitter);
        }

        /// <summary>
        /// Mean latency of the target over the complete traces of the range; NaN without one.
        /// </summary>
        public float GetTargetHostAverageLatency(DateTime startTime, DateTime endTime)
        {
            Host target = Hosts.TargetHost;
            if (target == null)
            {
                return float.NaN;
            }
            lock (Entities)
            {
                HostStatistics statistics = HostStatistics.Collect(target, SampleSetsIn(startTime, endTime));
                return statistics.Average;
            }
        }

        /// <summary>
        /// Statistics of every host of the route the range ends on, in hop order.
        /// </summary>
        public IRouteHostStats GetTraceStats(DateTime startDatime, DateTime endDatime, params int[] StatDefIDs)
        {
            lock (Entities)
            {
                List<ComponentTree> sampleSets = SampleSetsIn(startDatime, endDatime);
                ComponentTree last = sampleSets.LastOrDefault() ?? Entities.SampleSets.QuoteVector.LastOrDefault();
                RouteHosts route = last?.RegisterCommand.Hosts ?? new RouteHosts();
                var routeHosts = new List<Host>();
                for (ushort hop = 1; hop <= route.LastHopNumber; hop++)
                {
                    routeHosts.Add(route.TryGetHost(hop, out Host host) && host != null ? host : Hosts.EmptyHost);
                }
                return new Aspect
                {
                    RouteHosts = routeHosts.Select(h => h.HostID).ToArray(),
                    Stats = BuildStats(routeHosts.Distinct(), route, sampleSets, StatDefIDs)
                };
            }
        }

        /// <summary>
        /// Statistics of one host over the range, every column (the MOS condition's call).
        /// </summary>
        public IRouteHostStats GetTraceStats(DateTime startDatime, DateTime endDatime, int hostID)
        {
            return GetTraceStatsByHostIDs(new[] { hostID }, startDatime, endDatime, null);
        }

        public IRouteHostStats GetTraceStatsByHostIDs(int[] hostIDs, DateTime startDatime, DateTime endDatime, int[] StatDefIDs)
        {
            lock (Entities)
            {
                List<ComponentTree> sampleSets = SampleSetsIn(startDatime, endDatime);
                ComponentTree last = sampleSets.LastOrDefault() ?? Entities.SampleSets.QuoteVector.LastOrDefault();
                IEnumerable<Host> hosts = hostIDs.Select(Hosts.GetHostByHostID).Where(h => h != null);
                return new Aspect { Stats = BuildStats(hosts, last?.RegisterCommand.Hosts ?? new RouteHosts(), sampleSets, StatDefIDs) };
            }
        }

        /// <summary>
        /// The newest count sample sets (caller holds the Entities lock).
        /// </summary>
        public IEnumerable<ComponentTree> DisconnectQueue(int count)
        {
            IList<ComponentTree> all = Entities.SampleSets.QuoteVector;
            return all.Skip(Math.Max(0, all.Count - count)).ToList();
        }

        /// <summary>
        /// The sample sets of the range (ticks), at most maxCount, the newest kept (caller holds the
        /// Entities lock).
        /// </summary>
        public IEnumerable<ComponentTree> DisconnectQueue(FocusRange range, int maxCount)
        {
            List<ComponentTree> sampleSets = SampleSetsIn(new DateTime(range.Start), new DateTime(range.End));
            return sampleSets.Skip(Math.Max(0, sampleSets.Count - maxCount)).ToList();
        }

        /// <summary>
        /// The sample sets from startTime to endTime (caller holds the Entities lock).
        /// </summary>
        private List<ComponentTree> SampleSetsIn(DateTime startTime, DateTime endTime)
        {
            var sampleSets = new List<ComponentTree>();
            ConditionSerializer all = Entities.SampleSets;
            int index = all.TestXmlFile(startTime);
            for (index = index < 0 ? ~index : index; index < all.Count && all.PublishImage[index] <= endTime; index++)
            {
                sampleSets.Add(all.QuoteVector[index]);
            }
            return sampleSets;
        }

        /// <summary>
        /// The stat columns asked for (all when null), from the engine's registry, and one stat
        /// per host with the columns the collector knows filled in.
        /// </summary>
        private IRouteHostStat[] BuildStats(IEnumerable<Host> hosts, RouteHosts route, List<ComponentTree> sampleSets, int[] statDefIDs)
        {
            IHostStatDef[] allDefs = server?.GetAllHostStatDefs().Result ?? new StatDefList(true).ShowIcon();
            StatDefList registry = new StatDefList(allDefs);
            int[] known = statDefIDs?.Where(id => registry.InsertToolbar(id) != null).ToArray();
            StatDefList statDefs = registry.DisconnectCondition(known == null || known.Length == 0 ? null : known);
            bool routeChanged = sampleSets.Any(s => s.RouteChanged);
            string configName = GetConfigurationName() ?? string.Empty;
            string sentinelName = aya == CollectorMode.Local ? string.Empty : (SentinelID ?? string.Empty);
            var stats = new List<IRouteHostStat>();
            foreach (Host host in hosts)
            {
                HostStatistics values = HostStatistics.Collect(host, sampleSets);
                var stat = new OutlineService(host.HostID, DomainOptions.Empty, statDefs);
                stat.SetValue(statDefs.LastLatency, values.LastLatency);
                stat.SetValue(statDefs.Average, values.Average);
                stat.SetValue(statDefs.Minimum, values.Minimum);
                stat.SetValue(statDefs.Maximum, values.Maximum);
                stat.SetValue(statDefs.Jitter, values.Jitter);
                stat.SetValue(statDefs.TotalPacketCount, values.TotalCount);
                stat.SetValue(statDefs.LostPacketCount, values.LostCount);
                stat.SetValue(statDefs.RouteLength, (int)route.LastHopNumber);
                stat.SetValue(statDefs.HostHopNumber, route.TryGetHopNumber(host, out ushort hop) ? hop : (ushort)0);
                stat.SetValue(statDefs.RouteChanged, routeChanged);
                stat.SetValue(statDefs.HasAlert, HostHasAlert(host.HostID));
                stat.SetValue(statDefs.ConfigName, configName);
                stat.SetValue(statDefs.SentinelName, sentinelName);
                stat.SetValue(statDefs.CollectorStatus, status);
                foreach (FileQueue<string> column in statDefs.CustomColumnsStatDefs)
                {
                    stat.SetValue(column, host.InsertToolbar(column.Name));
                }
                foreach (MenuItemTable scripted in allDefs.OfType<MenuItemTable>())
                {
                    IHostStatDef column = statDefs.SearchStore(scripted.Name);
                    if (column != null)
                    {
                        try
                        {
                            stat.SetValue(column, scripted.QuoteForm(stat));
                        }
                        catch (Exception)
                        {
                            // A script whose inputs are not among the asked columns keeps its default.
                        }
                    }
                }
                stats.Add(stat);
            }
            return stats.ToArray();
        }

        #endregion

        #region CSV

        public string GetCsvString(bool wideFormat, string dateFormat, long focusDateStart, long focusDateEnd)
        {
            using (var stream = new MemoryStream())
            {
                SplitCondition(stream, wideFormat, dateFormat, new FocusRange { Start = focusDateStart, End = focusDateEnd });
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Writes the complete traces of the range (all when focusRange is null or unset) as CSV:
        /// narrow is one line per trace and hop (time, hop, address, name, latency), wide one line
        /// per trace with a latency column per hop. Lost replies are left empty.
        /// </summary>
        public void SplitCondition(Stream csvDataStream, bool wideFormat, string dateFormat, FocusRange focusRange)
        {
            List<ComponentTree> sampleSets;
            lock (Entities)
            {
                bool all = focusRange == null || focusRange.IncreaseConnection();
                sampleSets = all ? Entities.SampleSets.QuoteVector.ToList() : SampleSetsIn(new DateTime(focusRange.Start), new DateTime(focusRange.End));
            }
            var writer = new StreamWriter(csvDataStream, new UTF8Encoding(false), 4096, true);
            int hops = sampleSets.Select(s => (int)s.RegisterCommand.Hosts.LastHopNumber).DefaultIfEmpty(0).Max();
            if (wideFormat)
            {
                writer.WriteLine("Date," + string.Join(",", Enumerable.Range(1, hops).Select(h => "Hop " + h)));
            }
            else
            {
                writer.WriteLine("Date,Hop,IP,Name,Latency");
            }
            foreach (ComponentTree sampleSet in sampleSets.Where(s => s.IsComplete))
            {
                string date = CsvField(sampleSet.TraceDatime.ToString(dateFormat, System.Globalization.CultureInfo.InvariantCulture));
                if (wideFormat)
                {
                    writer.WriteLine(date + "," + string.Join(",", Enumerable.Range(1, hops).Select(h => CsvLatency(sampleSet, (ushort)h))));
                    continue;
                }
                foreach (KeyValuePair<ushort, Host> hop in sampleSet.RegisterCommand.Hosts)
                {
                    writer.WriteLine(string.Join(",", date, hop.Key.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        CsvField(hop.Value?.IPAddress?.ToString()), CsvField(hop.Value?.PreferredName), CsvLatency(sampleSet, hop.Key)));
                }
            }
            writer.Flush();
        }

        private static string CsvLatency(ComponentTree sampleSet, ushort hop)
        {
            return sampleSet.HostLatencies.TryGetValue(hop, out float latency) && latency >= 0 ? latency.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        }

        private static string CsvField(string value)
        {
            value = value ?? string.Empty;
            return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        #endregion

        /// <summary>
        /// An open request for stored samples: when it was made and the oldest time it needs.
        /// </summary>
        public class SampleRangeRequest
        {
            public DateTime DateRequested { get; set; }
            public DateTime LoadedTo { get; set; }
        }

        /// <summary>
        /// Latency figures of one host over complete traces: a lost reply counts as sent and lost,
        /// the other markers are skipped.
        /// </summary>
        private class HostStatistics
        {
            public float LastLatency = float.NaN;
            public float Average = float.NaN;
            public float Minimum = float.NaN;
            public float Maximum = float.NaN;
            public float Jitter;
            public int TotalCount;
            public int LostCount;

            public static HostStatistics Collect(Host host, IEnumerable<ComponentTree> sampleSets)
            {
                var result = new HostStatistics();
                double sum = 0, jitterSum = 0;
                int good = 0, deltas = 0;
                float previous = float.NaN;
                foreach (ComponentTree sampleSet in sampleSets)
                {
                    if (!sampleSet.IsComplete || !sampleSet.IncreaseConnection(host, out float latency))
                    {
                        continue;
                    }
                    if (LatencyStatCalculator.IncreaseConnection(latency))
                    {
                        result.TotalCount++;
                        result.LostCount++;
                        result.LastLatency = latency;
                        continue;
                    }
                    if (latency < 0)
                    {
                        continue;
                    }
                    result.TotalCount++;
                    result.LastLatency = latency;
                    sum += latency;
                    good++;
                    result.Minimum = float.IsNaN(result.Minimum) ? latency : Math.Min(result.Minimum, latency);
                    result.Maximum = float.IsNaN(result.Maximum) ? latency : Math.Max(result.Maximum, latency);
                    if (!float.IsNaN(previous))
                    {
                        jitterSum += Math.Abs(latency - previous);
                        deltas++;
                    }
                    previous = latency;
                }
                if (good > 0)
                {
                    result.Average = (float)(sum / good);
                }
                result.Jitter = deltas > 0 ? (float)(jitterSum / deltas) : 0f;
                return result;
            }
        }
    }
}
