/*
 * Wraps at most one collector (a running trace session) and relays its events to two view models
 * and to this class's own events. While no collector is attached, it keeps the configuration ID,
 * trace interval and a pending persistence mode locally, and hands them over later.
 * GeneratePackage attaches a collector: it copies the collector's settings, applies any pending
 * mode and subscribes the handlers. ClonePartition unsubscribes those handlers and clears the
 * field, and it must run before another collector can be attached. The shared time settings in
 * `il` are moved forward by trace events and read to choose the focus and export ranges.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Persistence;
using Seldevel.Settings;

namespace CoreLib
{
    /// <summary>
    /// Most members fall back to null, false or a default when `collector` is null, but several
    /// call it directly and need a collector to be attached.
    /// </summary>
    public class MainModel : PageInfo
    {
        /// <summary>
        /// Read once in the constructor for EffectiveMode, and passed via GetCurrent() to every
        /// SavePP2 export.
        /// </summary>
        public ILicenseService reasonEnabled;
        /// <summary>
        /// Holds a mode requested through SortMenuItem while no collector exists; GeneratePackage
        /// applies it and resets it to null.
        /// </summary>
        private SessionPersistenceMode? pendingPersistenceMode;
        /// <summary>
        /// Records the live-scrolling state when the view is hidden, so that showing the view again
        /// can restore it.
        /// </summary>
        private bool wasLiveScrolling;
        private ICollector collector;
        /// <summary>
        /// Local copy that ShowIcon returns even without a collector; it is updated by
        /// InsertToolbar, by attaching a collector and by TraceIntervalChanged.
        /// </summary>
        private TimeSpan traceInterval;
        private string currentConfigurationID;
        private bool isVisible = true;

        public delegate void Pciture(bool isVisible);
        public event Pciture FormatEditor;

        public MainModel(IPingServer pingServer, ILicenseService licenseService, DisplaySettings displaySettings, GeneralSettings generalSettings, ConnectionEditor colDefs, FormDesigner uiThreadRunner)
            : base(pingServer, displaySettings, generalSettings)
        {
            UIThreadRunner = uiThreadRunner;
            // Must be set before the TgvmCollection construction and the GetDefaultTraceInterval
            // call below, because both read `iv`.
            iv = pingServer;
            reasonEnabled = licenseService;
            // ColDefs receives the result of colDefs.QuoteForm(), while DefaultColDefs keeps the
            // instance that was passed in.
            ColDefs = colDefs.QuoteForm();
            DefaultColDefs = colDefs;
            TraceGraphViewModel = new ProcessViewModel(this, colDefs, null, 1f);
            // These callbacks let the graph view model ask for the current target host and whether
            // a host has a time graph, without holding the collector.
            TraceGraphViewModel.GetTargetHost = HideBuilder;
            TraceGraphViewModel.HostHasTimegraph = DisableForm;
            TraceGraphViewModel.QuoteForm += ReduceControl;
            // The effective license mode is read only here, so later license changes do not reach
            // this collection.
            TgvmCollection = new ReferenceEventArgs(iv, this, false, reasonEnabled.GetCurrent().EffectiveMode);
            TgvmCollection.InsertToolbar += ReduceControl;
            TgvmCollection.QuoteForm += TestXmlFile;
            TgvmCollection.mh = ClosePciture;
            // Removed again in Dispose, together with the view-model subscriptions made above.
            il.CloneStream += ProcessAspect;
            traceInterval = iv.GetDefaultTraceInterval();
        }

        public event HostNameChangedEventHandler PrintConnection;

        public event CollectorStatusEventHandler ExtractPartition;

        public event Action<string> DisconnectTemplate;

        public event TargetHostChangedEventHandler DetachConfig;

        public event TraceHopEventHandler PublishXmlFile;

        public event Action<IConfigurationChangedArgs> DisposeWindow;

        public event TraceIntervalChangedEventHandler CloneTreeNode;

        public event Action ChangeOutline;

        public override sealed ReferenceEventArgs TgvmCollection { get; protected set; }

        public bool IsVisible
        {
            get => isVisible;
            // Assigning the current value returns early and raises no event. Hiding stores the
            // scroll state. Showing turns live scrolling back on only if it was on at hide time,
            // and never turns it off.
            set
            {
                if (isVisible == value)
                    return;
                isVisible = value;
                if (isVisible)
                {
                    if (wasLiveScrolling)
                        il.IsLiveScrolling = true;
                }
                else
                    wasLiveScrolling = il.IsLiveScrolling;
                FormatEditor?.Invoke(isVisible);
            }
        }
        
        public FormDesigner UIThreadRunner { get; private set; }

        public IHost TargetHost => collector?.TargetHost;

        public IPAddress TargetIP => TargetHost?.IPAddress;

        public string OriginalTarget => collector?.OriginalTarget ?? null;

        public event Action<SessionPersistenceMode> ListAssembly;

        public CollectorStatus Status => collector?.GetStatus() ?? CollectorStatus.Uninitialized;

        public string RegisterDevice() => collector?.GetConfigurationName() ?? null;

        /// <summary>
        /// With no collector this returns an already-completed task holding null, so callers can
        /// always await the result.
        /// </summary>
        public Task<string> ClearServer() => collector?.GetConfigurationNameAsync() ?? Task.FromResult<string>(null);

        /// <summary>
        /// False with no collector, because null never equals Running.
        /// </summary>
        public bool IsRunning => collector?.GetStatus() == CollectorStatus.Running;

        public bool IsIdle => !IsRunning;

        public bool TargetIsIPV6
        {
            get
            {
                var ip = TargetIP;
                if (ip == null)
                    return false;
                return ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
            }
        }

        /// <summary>
        /// The ID is stored even without a collector, so ReplaceQueue can later push it to an
        /// uninitialized collector through IncreaseConnection.
        /// </summary>
        public override void QuoteForm(string configurationID)
        {
            currentConfigurationID = configurationID;
            if (HasCollector)
                collector.SetConfiguration(configurationID);
        }

        public override TimeSpan ShowIcon() => traceInterval;

        /// <summary>
        /// The local value is kept even if the collector rejects it. Exceptions from the collector
        /// go to ReduceControl instead of the caller.
        /// </summary>
        public override void InsertToolbar(TimeSpan interval)
        {
            traceInterval = interval;
            if (HasCollector)
            {
                try
                {
                    collector.SetTraceInterval(interval);
                }
                catch (Exception ex)
                {
                    ReduceControl(ex);
                }
            }
        }

        /// <summary>
        /// With no collector, the mode is stored as both pending and cached, so EditSelection and
        /// CachedPersistentMode report it until a collector is attached.
        /// </summary>
        public async Task SortMenuItem(SessionPersistenceMode mode)
        {
            if (HasCollector)
                await collector.SetPersistenceMode(mode);
            else
                CachedPersistentMode = pendingPersistenceMode = mode;
        }

        public string CollectorID => collector?.CollectorID;

        public ICollector Collector => collector;
        
        /// <summary>
        /// The field is read once into a local, so a collector cleared by ClonePartition between
        /// the check and the call cannot be dereferenced as null. The cached mode is refreshed on
        /// each read.
        /// </summary>
        public async Task<SessionPersistenceMode?> EditSelection()
        {
            var coll = collector;
            if (coll != null)
                return CachedPersistentMode = await coll.GetPersistenceModeAsync();
            return pendingPersistenceMode;
        }

        public SessionPersistenceMode? CachedPersistentMode { get; private set; }

        public override string IncreaseConnection() => currentConfigurationID;

        public ProcessViewModel TraceGraphViewModel { get; private set; }

        public bool HasCollector => collector != null;

        // The session's time settings, under the names the image actions use.
        public StreamSettings TimeGraphViewModel => il;
        public StreamSettings rd => il;

        public string SessionID => collector?.SessionID ?? null;
        
        /// <summary>
        /// Has no null fallback and needs an attached collector.
        /// </summary>
        public bool ClearPage() => collector.HasBeenPersisted();
        
        /// <summary>
        /// Assigned to TgvmCollection.mh in the constructor. targetName is ignored.
        /// </summary>
        int ClosePciture(IHost host, string targetName) => UnregisterEmulator(host);

        /// <summary>
        /// Handles TgvmCollection.QuoteForm. After the graph is reset, and once no time graphs
        /// remain, racePos mode falls back to initialHosts, and fixedWinSize mode turns live
        /// scrolling back on.
        /// </summary>
        void TestXmlFile(StoreTable tableName)
        {
            TraceGraphViewModel.JoinCondition();
            if (!TgvmCollection.HasTimeGraphs)
            {
                if (il.InteractionMode == StreamSettings.NetworkLayout.racePos)
                    il.InteractionMode = StreamSettings.NetworkLayout.initialHosts;
                else if (il.InteractionMode == StreamSettings.NetworkLayout.fixedWinSize)
                    il.IsLiveScrolling = true;
            }
        }

        /// <summary>
        /// Handles il.CloneStream by refocusing the graph on FocusRightTime. This happens in
        /// racePos or debugPos mode, or in initialHosts or fixedWinSize mode while not following
        /// live. For example, in fixedWinSize with live scrolling on and the collector running,
        /// nothing happens.
        /// </summary>
        void ProcessAspect()
        {
            if (il.InteractionMode == StreamSettings.NetworkLayout.racePos || il.InteractionMode == StreamSettings.NetworkLayout.debugPos
                || ((il.InteractionMode == StreamSettings.NetworkLayout.initialHosts || il.InteractionMode == StreamSettings.NetworkLayout.fixedWinSize) && (!il.IsLiveScrolling || !IsRunning)))
            {
                TraceGraphViewModel.DetachConfig(il.FocusRightTime);
            }
        }
        
        /// <summary>
        /// The graph and subscribers are told about every renamed host. The target host's own copy
        /// is updated, and JoinView raised, only when the host IDs match.
        /// </summary>
        protected virtual void SearchStore(IHostNameResolutionArgs e)
        {
            TraceGraphViewModel.SearchProcess(e.HostID, e.AliasName, e.HostName);
            PrintConnection?.Invoke(e);
            if (e.HostID == TargetHost?.HostID)
            {
                TargetHost.AliasName = e.AliasName;
                TargetHost.HostName = e.HostName;
                JoinView?.Invoke(TargetHost);
            }
        }

        public event Action<IHost> JoinView;

        /// <summary>
        /// Runs for each trace hop. Subscribers and TgvmCollection get the event first, and the
        /// current visibility is passed along.
        /// </summary>
        protected virtual void SaveFunction(ITraceEventArgs e)
        {
            PublishXmlFile?.Invoke(e);
            TgvmCollection.AttachView(e, IsVisible);

            // MostRecentTrace only moves forward. It is set on the UI thread with a 500 ms limit.
            // Cancellation or timeout is swallowed so a busy UI thread does not stall the
            // collector's event, and the value then waits for a later hop.
            if (il.MostRecentTrace < e.TraceDate)
            {
                try
                {
                    UIThreadRunner.Invoke(() =>
                    {
                        il.MostRecentTrace = e.TraceDate;
                    }, TimeSpan.FromMilliseconds(500));
                }
                catch (OperationCanceledException) { }
                catch (TimeoutException) { }
            }

            // Per-hop host updates to the graph happen only when the setting asks for instant
            // updates.
            if (il.InstantTraceGraphHostUpdates)
                TraceGraphViewModel.ResolveSolution(e.HostID, e.TraceDate, e.RouteHosts);
        }

        public int UnregisterEmulator(IHost host)
        {
            return TraceGraphViewModel.CloseOutline(host);
        }

        /// <summary>
        /// Compares by HostID rather than by reference, and returns false when there is no target
        /// host.
        /// </summary>
        public bool SortResource(IHost searchKey) => (TargetHost != null) ? (TargetHost.HostID == searchKey.HostID) : false;
        
        bool ReplaceBuilder(string collectorID) => DomainLayout.RegisterCommand(collectorID, CollectorID);

        public void CleanBitmap() => TgvmCollection.CloseNode(TargetHost, CollectorID);
        
        /// <summary>
        /// A null collector is ignored. An already attached collector raises an exception, so
        /// ClonePartition must come first. The local configuration ID and interval are overwritten
        /// with the collector's values.
        /// </summary>
        public void GeneratePackage(ICollector newCollector, bool addHandler = true)
        {
            if (newCollector == null)
                return;
            if (collector != null)
                throw new Exception(EditorOptions.RegisterCommand(4106));
            collector = newCollector;
            currentConfigurationID = collector.GetConfigurationID();
            traceInterval = collector.GetTraceInterval();
            // Collectors that need the entire data aggregated force live mode, with a five-minute
            // period and live scrolling on.
            if (collector.RequiresEntireDataAggregation())
            {
                il.InteractionMode = StreamSettings.NetworkLayout.livePos;
                il.TimeGraphPeriod = TimeSpan.FromMinutes(5);
                il.IsLiveScrolling = true;
            }

            if (pendingPersistenceMode is SessionPersistenceMode mode)
            {
                collector.SetPersistenceMode(mode);
                CachedPersistentMode = pendingPersistenceMode = null;
            }

            // The time range in `il` is set from the collector's stored data before any trace
            // events can arrive through the handlers.
            var last = newCollector.GetDataTemporals();
            il.OldestTrace = last.Start;
            il.MostRecentTrace = last.End;
            // Passing false attaches the collector without forwarding any of its events. The
            // unsubscribes in ClonePartition then have nothing to remove.
            if (addHandler)
            {
                collector.TraceHopEvent += SaveFunction;
                collector.HostHasAlertChanged += ExtractDomain;
                collector.HostNameChanged += SearchStore;
                collector.StatusChanged += CheckSymbol;
                collector.UINotice += PublishView;
                collector.PersistenceModeChanged += UnregisterSelection;
                collector.ConfigurationChanged += FreeTreeNode;
                collector.TraceIntervalChanged += ExitPartition;
                collector.TargetHostChanged += RemoveDeployment;
                collector.CustomColumnChanged += RemoveDomain;
            }
            // Listeners learn the collector's persistence mode, then the graph receives the
            // collector, and ChangeOutline is raised last.
            ListAssembly?.Invoke(collector.GetPersistenceMode());
            TraceGraphViewModel.SearchStore(collector);
            ChangeOutline?.Invoke();
        }

        void RemoveDeployment(ITargetHostChangedArgs e) => DetachConfig?.Invoke(e);
        
        void ExtractDomain(IHostHasAlertChangedArgs e) => TraceGraphViewModel.ReduceControl(e.HostID, e.HasAlert);
        
        void FreeTreeNode(IConfigurationChangedArgs e)
        {
            currentConfigurationID = e.ConfigurationID;
            DisposeWindow?.Invoke(e);
        }
        
        void ExitPartition(ITraceIntervalChangedArgs e)
        {
            traceInterval = e.Interval;
            CloneTreeNode?.Invoke(e);
        }
        
        void UnregisterSelection(ISessionPersistenceModeChangedEventArgs e) => ListAssembly?.Invoke(e.NewMode);
        
        void PublishView(string text) => DisconnectTemplate?.Invoke(text);
        
        void RemoveDomain()
        {
            TraceGraphViewModel.DetachConfig(il.FocusRightTime);
        }

        /// <summary>
        /// Only status changes whose collector ID passes DomainLayout.RegisterCommand against ours
        /// are handled. Paused or Running first calls CloseEmulator, then ExtractPartition is
        /// raised.
        /// </summary>
        void CheckSymbol(ICollectorStatusEventArgs e)
        {
            if (DomainLayout.RegisterCommand(e.CollectorID, CollectorID))
            {
                if (e.NewStatus == CollectorStatus.Paused || e.NewStatus == CollectorStatus.Running)
                {
                    CloseEmulator();
                }
                ExtractPartition?.Invoke(e);
            }
        }
        
        /// <summary>
        /// Returns null and attaches nothing when the created ID cannot be looked up. A collector
        /// that is found is attached through GeneratePackage, which throws if one is already
        /// attached.
        /// </summary>
        public async Task<ICollector> TestStub(string targetAddress, string targetDir, TimeSpan traceInterval, long BufSize)
        {
            var addinInfoCreated = await iv.CreateNewTraceOnSentinel(targetAddress, targetDir, traceInterval, BufSize, false);
            var newCollector = iv.GetCollectorByID(addinInfoCreated);
            if (newCollector != null)
                GeneratePackage(newCollector);
            return newCollector;
        }

        /// <summary>
        /// addSource is passed on as autoStart, so it decides whether the new trace starts right
        /// away.
        /// </summary>
        public async Task PrintDirectory(string source, IPAddress sourceIP, string targetAddress, string targetDir, TimeSpan traceInterval, bool addSource)
        {
            var newCollectorID = await iv.CreateNewTraceAsync(source, sourceIP, targetAddress, targetDir, traceInterval, newSessionID: null, autoStart: addSource);
            var newCollector = await iv.GetCollectorByIDAsync(newCollectorID);
            if (newCollector != null)
                GeneratePackage(newCollector);
        }

        /// <summary>
        /// When both dates are default, the focus window is used. Either way the range is then
        /// clamped to the stored data. Example: focus 10:00–10:30 with MostRecentTrace 10:20 gives
        /// stop 10:20. The bytes are written whole, and the stream is left open.
        /// </summary>
        public async Task CopySolution(Stream stream, int totalTarget = -1, DateTime start = default, DateTime stop = default)
        {
            if (start == default(DateTime) && stop == default(DateTime))
            {
                start = il.FocusLeftTime;
                stop = il.FocusRightTime;
            }
            
            if (stop > il.MostRecentTrace)
            {
                stop = il.MostRecentTrace;
            }
            
            if (start < il.OldestTrace)
            {
                start = il.OldestTrace;
            }
            var data = await iv.SavePP2(CollectorID, start, stop, totalTarget, reasonEnabled.GetCurrent());
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Unlike CopySolution, this passes default dates and -1 with no clamping.
        /// </summary>
        public async Task ChangeBuilder(Stream stream)
        {
            var result = await iv.SavePP2(CollectorID, default(DateTime), default(DateTime), -1, reasonEnabled.GetCurrent());
            stream.Write(result, 0, result.Length);
        }

        /// <summary>
        /// Disposing the StreamWriter also closes the stream that was passed in, so callers cannot
        /// write to it afterwards.
        /// </summary>
        public void CheckActivator(Stream stream, bool mergeCustomColumns, string htmlBeginTag, long workStep, long duration)
        {
            using (var writer = new StreamWriter(stream, Encoding.UTF8))
            {
                var body = collector.GetCsvString(mergeCustomColumns, htmlBeginTag, workStep, duration);
                writer.Write(body);
            }
        }
        
        public ProcessTrace SearchResource(IHost host) => TgvmCollection.CloseNode(host, CollectorID);
        
        /// <summary>
        /// The period comes from `il`, and latency is averaged over the time graph's left and right
        /// times.
        /// </summary>
        public float RegisterControl(out TimeSpan duration)
        {
            duration = il.TimeGraphPeriod;
            return collector.GetTargetHostAverageLatency(il.TimeGraphLeftTime, il.TimeGraphRightTime);
        }

        /// <summary>
        /// Null hostIDs means stats over all hosts. The query gets a CloneStream() of StatDefs, and
        /// the original StatDefs is then set on any returned result.
        /// </summary>
        public IRouteHostStats RegisterSymbol(int[] hostIDs, DateTime start, DateTime stop)
        {
            var stats = (hostIDs != null) ?
                collector.GetTraceStatsByHostIDs(hostIDs, start, stop, ColDefs.StatDefs.CloneStream())
                : collector.GetTraceStats(start, stop, ColDefs.StatDefs.CloneStream());
            if (stats != null)
                stats.SetStatDefs(ColDefs.StatDefs);
            return stats;
        }
        
        public void NavigateConfig()
        {
            var status = collector.Start();
        }

        /// <summary>
        /// Pauses only a running collector; in every other state this does nothing.
        /// </summary>
        public void SortProcess()
        {
            if (HasCollector && collector.GetStatus() == CollectorStatus.Running)
            {
                var status = collector.Pause();
            }
        }

        void CloseEmulator()
        {
            TgvmCollection.SaveFunction();
        }
        
        /// <summary>
        /// Throws when no collector is attached or its ID is blank, before asking it for the host.
        /// </summary>
        public IHost SortDevice(int hostID)
        {
            if (!HasCollector) throw new Exception(EditorOptions.RegisterCommand(4187));
            if (string.IsNullOrWhiteSpace(CollectorID)) throw new Exception(EditorOptions.RegisterCommand(4256));
            return collector.GetHost(hostID);
        }

        /// <summary>
        /// Both view models are cleared first. The collector is then looked up by ID, and the
        /// handlers added in GeneratePackage are removed from it. It is closed only when `stop` is
        /// true.
        /// </summary>
        public void ClonePartition(bool stop)
        {
            TraceGraphViewModel.InsertToolbar();
            TgvmCollection.CloneStream();

            if (HasCollector)
            {
                var toStop = iv.GetCollectorByID(CollectorID);
                if (toStop != null)
                {
                    toStop.TraceHopEvent -= SaveFunction;
                    toStop.HostHasAlertChanged -= ExtractDomain;
                    toStop.HostNameChanged -= SearchStore;
                    toStop.StatusChanged -= CheckSymbol;
                    toStop.UINotice -= PublishView;
                    toStop.PersistenceModeChanged -= UnregisterSelection;
                    toStop.ConfigurationChanged -= FreeTreeNode;
                    toStop.TraceIntervalChanged -= ExitPartition;
                    toStop.TargetHostChanged -= RemoveDeployment;
                    toStop.CustomColumnChanged -= RemoveDomain;
                    if (stop)
                    {
                        var status = toStop.Close(allCollectorsClosing: false);
                    }
                }
            }

            // A status refresh is queued in the background, and any exception from it is
            // discarded.
            Utils.QueueEventArgsSelectionType.IncreaseConnection(
                System.Threading.Tasks.Task.Run(new Func<Task>(iv.CheckStatusAndUpdateCloudConnectTraceBar)),
                ex => { });

            // Clearing the field lets GeneratePackage attach a new collector.
            collector = null;
        }

        /// <summary>
        /// Handlers are removed first, then the collector is detached without being closed, then
        /// the base is disposed, and the view models are freed last.
        /// </summary>
        public override void Dispose()
        {
            il.CloneStream -= ProcessAspect;
            TgvmCollection.InsertToolbar -= ReduceControl;
            TgvmCollection.QuoteForm -= TestXmlFile;
            TraceGraphViewModel.QuoteForm -= ReduceControl;
            if (HasCollector)
                ClonePartition(false);
            base.Dispose();
            TraceGraphViewModel.FreeFunction();
            TgvmCollection.DisconnectCondition();
        }

        /// <summary>
        /// Throws when no collector is attached, instead of returning an empty range.
        /// </summary>
        public IDateTimeRange SplitAspect()
        {
            if (!HasCollector) throw new Exception(EditorOptions.RegisterCommand(4303));
            return collector.GetDataTemporals();
        }

        public DateTime FirstStartedAt => collector?.FirstStartedAt ?? default;

        /// <summary>
        /// An uninitialized collector takes this model's configuration and interval. Otherwise this
        /// model adopts the collector's values. Live mode is set before attaching, and the graph is
        /// then focused on the right edge.
        /// </summary>
        public void ReplaceQueue(ICollector newCollector)
        {
            if (newCollector == null) throw new Exception(EditorOptions.RegisterCommand(4398));
            if (newCollector.GetStatus() == CollectorStatus.Uninitialized)
            {
                newCollector.SetConfiguration(IncreaseConnection());
                newCollector.SetTraceInterval(ShowIcon());
            }
            else
            {
                QuoteForm(newCollector.GetConfigurationID());
                InsertToolbar(newCollector.GetTraceInterval());
            }
            il.IsLiveScrolling = true;
            il.InteractionMode = StreamSettings.NetworkLayout.livePos;
            GeneratePackage(newCollector);
            TraceGraphViewModel.DetachConfig(il.FocusRightTime);
            TraceGraphViewModel.ShowIcon();
        }

        public void ReduceAssembly(int hostID) => collector.ReResolveDnsName(hostID);

        public void DeleteContext(IHost host, string newName) => collector.RenameHost(host.HostID, newName);
        
        public void UpdatePage()
        {
            // Every host in the collection except the collector's target host is processed. The
            // comparison is by reference, not by HostID.
            foreach (var host in TgvmCollection.ClosePciture())
            {
                if (host != collector.TargetHost)
                {
                    TgvmCollection.ListRegistry(host.HostID, collector.CollectorID);
                }
            }
        }

        /// <summary>
        /// Does a case-insensitive substring search over host name, then IP text, then alias, and
        /// the first match returns our collector. The out value is null on every false return. An
        /// empty text matches any non-null name, because IndexOf returns 0.
        /// </summary>
        public override bool RegisterCommand(string text, out ICollector collector)
        {
            collector = null;
            if (this.collector == null || this.collector.TargetHost == null)
                return false;
            if (this.collector.TargetHost.HostName.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                collector = this.collector;
                return true;
            }
            if (this.collector.TargetHost.IPAddress?.ToString().IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                collector = this.collector;
                return true;
            }
            if (this.collector.TargetHost.AliasName.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                collector = this.collector;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Assigned to TraceGraphViewModel.GetTargetHost in the constructor. It needs a collector
        /// to be attached.
        /// </summary>
        IHost HideBuilder() => collector.TargetHost;

        bool DisableForm(IHost host) => TgvmCollection.AllocateForm(host);
    }
}
