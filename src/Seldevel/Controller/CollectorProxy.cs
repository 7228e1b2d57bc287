using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using CoreLib;
using Remoting;
using Seldevel.Common;
using Seldevel.Model;
using Seldevel.Persistence;

namespace Seldevel.Controller
{
    /// <summary>
    /// Also implements ICollector and IRemoteCollector, so callers can hold it through those
    /// interfaces while the work happens remotely.
    /// </summary>
    [ConstructClass(ConstructType.Singleton)]
    public class CollectorProxy : Remotable, ICollector, IRemoteCollector
    {
        private string _sentinelId;
        private long _hubSentinelId;
        /// <summary>
        /// Last status known on this side; null until PrintConnection, a status query, Start,
        /// Pause, Close, Dispose or HandleConnectionException sets it.
        /// </summary>
        private CollectorStatus? _currentState;
        /// <summary>
        /// Stays at default(DateTime) until copied from a Collector or filled lazily by
        /// PrintConnection.
        /// </summary>
        private DateTime _firstStartedAt;
        private int _targetHostId;
        private string _sessionId;
        private string _configurationID;
        private string _originalTarget;
        private bool _isTracingFullRoute;
        private readonly TimeSpan _traceInterval;
        private bool _requiresResetToStart;
        /// <summary>
        /// Cached target host; the TargetHost getter fills it and OnTargetHostChanged clears it.
        /// </summary>
        private IHost _host;
        /// <summary>
        /// Guards GetHost so the HostNameChanged handler is attached once per proxy, not once per
        /// call.
        /// </summary>
        private bool _isConnectedToHostNameChanged;

        private bool _usesEntireDataAggregation = false;
        
        /// <summary>
        /// Per-host event objects fetched by GetHostEvents; only non-null results are kept.
        /// </summary>
        private Dictionary<int, IHostEvents> _hostEvents = new Dictionary<int, IHostEvents>();

        // no need to be concurrent since locked with this._hostDictionary
        private Dictionary<int, Seldevel.Model.IHost> _hostDictionary = new Dictionary<int, IHost>();

        /// <summary>
        /// Records which StatusChanged handlers are attached; keys are the handlers, and the value
        /// is always this proxy.
        /// </summary>
        private ConcurrentDictionary<CollectorStatusEventHandler, object> IsListeningToStatusChange = new ConcurrentDictionary<CollectorStatusEventHandler, object>();

        /// <summary>
        /// Alert flags pushed through OnHostHasAlertChanged; HostHasAlert reads these before asking
        /// the server.
        /// </summary>
        private Dictionary<int, bool> _hostAlertCache = new Dictionary<int, bool>();
        
        public CollectorProxy() { }

        
        // implicit
        public static implicit operator CollectorProxy(Collector collector)
        {
            // Copies identity and flag fields only: status, target host and all caches start
            // empty. TargetHostID becomes 0 when collector.ReduceControl is null.
            var proxy = new CollectorProxy()
            {
                    CollectorID = collector.CollectorID,
                    TargetHostID = collector.ReduceControl?.HostID ?? 0,
                    SessionID = collector.SessionID,
                    OriginalTarget = collector.OriginalTarget,
                    FirstStartedAt = collector.FirstStartedAt,
                    SentinelID = collector.SentinelID,
                    HubSentinelID = collector.HubSentinelID,
                    IsTracingFullRoute = collector.IsTracingFullRoute,
                    RequiresResetToStart = collector.RequiresResetToStart,
            };
            return proxy;
        }

        public static implicit operator Collector(CollectorProxy license)
        {
            // Converting back always yields null, so a proxy can never stand in for a Collector.
            return null; // real implementation not needed on the client side
        }
        
        /// <summary>
        /// Backed by the base class's ContractID, so setting CollectorID also changes ContractID.
        /// </summary>
        public string CollectorID
        {
            get { return this.ContractID; }
            set { this.ContractID = value; }
        }
        
        public string SentinelID
        {
            get { return _sentinelId; }
            set { _sentinelId = value; }
        }
        
        public long HubSentinelID
        {
            get { return _hubSentinelId; }
            set { _hubSentinelId = value; }
        }

        /// <summary>
        /// Stores the given status, and on Running fixes FirstStartedAt if it is still unset.
        /// Example: FirstStartedAt is default(DateTime) and the server's data range starts at time
        /// T, so FirstStartedAt becomes T. Later Running calls keep T, and other states only update
        /// _currentState.
        /// </summary>
        public void PrintConnection(CollectorStatus state)
        {
            _currentState = state;
            if (state == CollectorStatus.Running)
            {
                var startTargetTime = this.FirstStartedAt;
                if (startTargetTime == default(DateTime))
                {
                    // One remote call, made only while FirstStartedAt is unset, so a value copied
                    // from a Collector is never replaced.
                    startTargetTime = this.GetDataTemporals().Start;
                    this.FirstStartedAt = startTargetTime;
                }
            }
        }

        /// <summary>
        /// Reads the status from the server and keeps it as the last-known state, like GetStatus.
        /// </summary>
        public async Task<CollectorStatus> GetStatusAsync()
        {
            var result = await this.DoRemoteFunctionAsync<CollectorStatus>(MethodBase.GetCurrentMethod(), null);
            _currentState = result;
            return result;
        }

        public override void Dispose()
        {
            // Marked closed before the base class disposes.
            _currentState = CollectorStatus.Closed;
            base.Dispose();
        }

        public DateTime FirstStartedAt
        {
            get { return _firstStartedAt; }
            set { _firstStartedAt = value; }
        }

        public int TargetHostID
        {
            get { return _targetHostId; }
            set { _targetHostId = value; }
        }

        public string SessionID
        {
            get { return _sessionId; }
            set { _sessionId = value; }
        }

        public string ConfigurationID
        {
            get { return _configurationID; }
            set { _configurationID = value; }
        }
        
        public string OriginalTarget
        {
            get { return _originalTarget; }
            set { _originalTarget = value; }
        }

        public bool IsTracingFullRoute
        {
            get { return _isTracingFullRoute; }
            set { _isTracingFullRoute = value; }
        }

        public TimeSpan TraceInterval
        {
            get { return _traceInterval; }
        }

        
        public bool RequiresResetToStart
        {
            get { return _requiresResetToStart; }
            set { _requiresResetToStart = value; }
        }

        
        #region TargetHost
        public IHost TargetHost
        {
            get
            {
                // First read takes two remote steps. GetTargetHost supplies the id.
                // GetHost(_host.HostID) then either returns an instance already in _hostDictionary
                // or, since _host itself matches the id, stores _host there. Either way, later
                // reads and name-change updates share one instance.
                if (_host == null)
                {
                    _host = this.GetTargetHost();
                    _host = this.GetHost(_host.HostID);
                }

                return _host;
            }
        }
        #endregion TargetHost

        /// <summary>
        /// Each event passes the same fixed id to both SubscribeEvent and UnsubscribeEvent; keep
        /// each add/remove pair using one id.
        /// </summary>
        public event TargetHostChangedEventHandler TargetHostChanged
        {
            add { base.SubscribeEvent(value, 74241); }
            remove { base.UnsubscribeEvent(value, 74241); }
        }

        public event HostHasAlertChangedEventHandler HostHasAlertChanged
        {
            add { base.SubscribeEvent(value, 82049); }
            remove { base.UnsubscribeEvent(value, 82049); }
        }

        public event PersistenceModeChangedEventHandler PersistenceModeChanged
        {
            add { base.SubscribeEvent(value, 82088); }
            remove { base.UnsubscribeEvent(value, 82088); }
        }

        public event DynamicDnsModeChangedEventHandler DynamicDnsModeChanged
        {
            add { base.SubscribeEvent(value, 82133); }
            remove { base.UnsubscribeEvent(value, 82133); }
        }

        public event HostNameChangedEventHandler HostNameChanged
        {
            add { base.SubscribeEvent(value, 82176); }
            remove { base.UnsubscribeEvent(value, 82176); }
        }

        public event TraceHopEventHandler TraceHopEvent
        {
            add { base.SubscribeEvent(value, 74462); }
            remove { base.UnsubscribeEvent(value, 74462); }
        }

        public event CollectorStatusEventHandler StatusChanged
        {
            add
            {
                // TryAdd ignores a handler that is already recorded, but SubscribeEvent is still
                // called for it.
                IsListeningToStatusChange.TryAdd(value, this);
                base.SubscribeEvent(value, 82207);
            }
            remove
            {
                object tmp;
                // UnsubscribeEvent runs whether or not TryRemove found the handler.
                bool result = IsListeningToStatusChange.TryRemove(value, out tmp);
                base.UnsubscribeEvent(value, 82207);
            }
        }

        public event CommentsChangedEventHandler CommentsChanged
        {
            add { base.SubscribeEvent(value, 82234); }
            remove { base.UnsubscribeEvent(value, 82234); }
        }

        public event ConfigurationChangedEventHandler ConfigurationChanged
        {
            add { base.SubscribeEvent(value, 82265); }
            remove { base.UnsubscribeEvent(value, 82265); }
        }

        public event TraceIntervalChangedEventHandler TraceIntervalChanged
        {
            add { base.SubscribeEvent(value, 82306); }
            remove { base.UnsubscribeEvent(value, 82306); }
        }

        public event FinalHopOnlyChangedEventHandler FinalHopOnlyChanged
        {
            add { base.SubscribeEvent(value, 82347); }
            remove { base.UnsubscribeEvent(value, 82347); }
        }

        public event Action<string> UINotice
        {
            add { base.SubscribeEvent(value, 82386); }
            remove { base.UnsubscribeEvent(value, 82386); }
        }

        public event CustomColumnChangedEventHandler CustomColumnChanged
        {
            add { base.SubscribeEvent(value, 82403); }
            remove { base.UnsubscribeEvent(value, 82403); }
        }
        

        /// <summary>
        /// The server's target changed: the cached target host is read again on next use.
        /// </summary>
        public void OnTargetHostChanged()
        {
            // Only _host is cleared; _hostDictionary keeps its entries. If the next TargetHost
            // read gets an id that is already cached there, GetHost returns the cached instance
            // rather than the freshly fetched one.
            _host = null;
        }

        /// <summary>
        /// Updates the cached instance in place so every holder of that host sees the new names.
        /// Hosts not in _hostDictionary are ignored, because a later GetHost fetches them from the
        /// server anyway. GetHost attaches this handler.
        /// </summary>
        private void OnHostNameChanged(IHostNameResolutionArgs args)
        {
            IHost host;
            if (this._hostDictionary.TryGetValue(args.HostID, out host))
            {
                host.AliasName = args.AliasName;
                host.HostName = args.HostName;
            }
        }

        public void DisconnectTemplate(TimeSpan trace)
        {
            // MethodBase.GetCurrentMethod() hands the base class this method's reflection info,
            // together with the argument, to identify the remote call; the synchronous wrappers
            // below follow the same pattern.
            this.DoRemoteFunction(MethodBase.GetCurrentMethod(), trace);
        }
        
        public async Task<SessionPersistenceMode> GetPersistenceModeAsync()
        {
            var result = await this.DoRemoteFunctionAsync<SessionPersistenceMode>(
                MethodBase.GetCurrentMethod(), null);

            return (SessionPersistenceMode)result;
        }

        public SessionPersistenceMode GetPersistenceMode()
        {
            return this.DoRemoteFunction<SessionPersistenceMode>(MethodBase.GetCurrentMethod(), null);
        }

        /// <summary>
        /// Not async: the task from the base class is returned directly for the caller to await.
        /// </summary>
        public Task SetPersistenceMode(SessionPersistenceMode newMode)
        {
            return this.DoRemoteFunctionAsync(MethodBase.GetCurrentMethod(), newMode);
        }

        public void SetDynamicDnsMode(DynamicDnsMode newMode)
        {
            this.DoRemoteFunction(MethodBase.GetCurrentMethod(), newMode);
        }

        public CollectorStatus Start()
        {
            // Local state is set before the remote call, so it shows Running even if the call
            // throws or the server reports another status. The returned status is not stored;
            // GetStatus replaces the local state with the server's answer.
            _currentState = CollectorStatus.Running;
            return this.DoRemoteFunction<CollectorStatus>(MethodBase.GetCurrentMethod(), null);
        }

        public bool IsTracingToFullRoute()
        {
            return this.DoRemoteFunction<bool>(MethodBase.GetCurrentMethod(), null);
        }
        
        public CollectorStatus GetStatus()
        {
            var result = this.DoRemoteFunction<CollectorStatus>(MethodBase.GetCurrentMethod(), null);
            _currentState = result;
            return result;
        }

        public CollectorStatus Close(bool allCollectorsClosing)
        {
            // Same order as Start: the local state reads Closed before the server is asked,
            // whatever it returns.
            _currentState = CollectorStatus.Closed;
            return this.DoRemoteFunction<CollectorStatus>(MethodBase.GetCurrentMethod(), allCollectorsClosing);
        }

        public CollectorStatus Pause()
        {
            // Same order as Start: the local state reads Paused before the remote call.
            this._currentState = CollectorStatus.Paused;
            return this.DoRemoteFunction<CollectorStatus>(MethodBase.GetCurrentMethod(), null);
        }

        public CollectorStatus AdminAppropriation(bool disable)
        {
            return this.DoRemoteFunction<CollectorStatus>(MethodBase.GetCurrentMethod(), (bool)disable);
        }

        public IHost GetTargetHost()
        {
            return this.DoRemoteFunction<IHost>(MethodBase.GetCurrentMethod(), null);
        }

        /// <summary>
        /// Passes the exception to NodeLayout.RegisterCommand; only when that returns true is this
        /// proxy marked closed. The bool goes back to the caller unchanged.
        /// </summary>
        private bool HandleConnectionException(Exception exception)
        {
            bool result = NodeLayout.RegisterCommand(exception);

            if (result)
            {
                _currentState = CollectorStatus.Closed;
            }

            return result;
        }

        public IDateTimeRange GetDataTemporals()
        {
            return this.DoRemoteFunction<IDateTimeRange>(MethodBase.GetCurrentMethod(), null);
        }

        /// <summary>
        /// All four arguments are forwarded in their declared order; nothing is loaded or checked
        /// locally.
        /// </summary>
        public void EnsureSampleRangeLoaded(DateTime startTime, DateTime endTime, int extraSamplesBefore,
            int maxSamplesToLoad)
        {
            this.DoRemoteFunction(MethodBase.GetCurrentMethod(), startTime, endTime, extraSamplesBefore,
                maxSamplesToLoad);
        }

        public float GetTargetHostAverageLatency(DateTime startTime, DateTime endTime)
        {
            return this.DoRemoteFunction<float>(MethodBase.GetCurrentMethod(), startTime, endTime);
        }

        #region Configuration

        public string GetConfigurationName()
        {
            return this.DoRemoteFunction<string>(MethodBase.GetCurrentMethod(), null);
        }

        public Task<string> GetConfigurationNameAsync()
        {
            return this.DoRemoteFunctionAsync<string>(MethodBase.GetCurrentMethod(), null);
        }

        public string GetConfigurationID()
        {
            return this.DoRemoteFunction<string>(MethodBase.GetCurrentMethod(), null);
        }

        public Task<string> GetConfigurationIDAsync()
        {
            return this.DoRemoteFunctionAsync<string>(MethodBase.GetCurrentMethod(), null);
        }

        public void SetConfiguration(string configID)
        {
            this.DoRemoteFunction(MethodBase.GetCurrentMethod(), configID);
        }

        /// <summary>
        /// Updates IsTracingFullRoute locally before the remote call; comment may be null and is
        /// passed through as given.
        /// </summary>
        public void AdjustRoute(bool showFullRoute, CommentToken comment = null)
        {
            this.IsTracingFullRoute = showFullRoute;
            this.DoRemoteFunction(MethodBase.GetCurrentMethod(), showFullRoute, comment);
        }
        
        public Task<TimeSpan> GetTraceIntervalAsync()
        {
            return this.DoRemoteFunctionAsync<TimeSpan>(MethodBase.GetCurrentMethod(), null);
        }

        public TimeSpan GetTraceInterval()
        {
            return this.DoRemoteFunction<TimeSpan>(MethodBase.GetCurrentMethod(), null);
        }

        public void SetTraceInterval(TimeSpan interval)
        {
            this.DoRemoteFunction(MethodBase.GetCurrentMethod(), interval);
        }

        public string GetSentinelName()
        {
            return this.DoRemoteFunction<string>(MethodBase.GetCurrentMethod(), null);
        }

        public Task<string> GetSentinelNameAsync()
        {
            return this.DoRemoteFunctionAsync<string>(MethodBase.GetCurrentMethod(), null);
        }

        public int FindHostByIP(IPAddress ip)
        {
            return this.DoRemoteFunction<int>(MethodBase.GetCurrentMethod(), ip);
        }

        public string GetOriginalTargetWithAlias()
        {
            return this.DoRemoteFunction<string>(MethodBase.GetCurrentMethod(), null);
        }
        #endregion

        #region Models

        /// <summary>
        /// Lookup order: attach the name-change handler on first use, then check _hostDictionary,
        /// then the cached target host, and only then ask the server.
        /// </summary>
        public IHost GetHost(int hostID)
        {
            if (!_isConnectedToHostNameChanged)
            {
                this._isConnectedToHostNameChanged = true;
                this.HostNameChanged += OnHostNameChanged;
            }

            IHost result;
            // The lock covers only the lookup; the remote call below runs without it, so a slow
            // fetch does not hold the dictionary.
            lock (this._hostDictionary)
            {
                if (this._hostDictionary.TryGetValue(hostID, out result))
                {
                    return result;
                }
            }

            // use the caches if available
            if (this._host != null && _host.HostID == hostID)
            {
                // The target host is reused without a remote call when its id matches.
                result = this._host;
            }
            else
            {
                // do a remote call to get the host
                result = this.DoRemoteFunction<IHost>(MethodBase.GetCurrentMethod(), hostID);
            }

            // A null result is returned but never cached, so the next call for that id asks the
            // server again.
            if (result != null)
            {
                // check if the host has been cached in the meantime
                lock (this._hostDictionary)
                {
                    IHost existing;
                    // Another thread may have added this id while the lock was released. Its
                    // instance wins and this one is dropped, so all callers share one object per
                    // id.
                    if (this._hostDictionary.TryGetValue(hostID, out existing))
                    {
                        result = existing;
                    }
                    else
                    {
                        this._hostDictionary.Add(hostID, result);
                    }
                }
            }

            return result;
        }

        public int DisconnectCondition()
        {
            return this.DoRemoteFunction<int>(MethodBase.GetCurrentMethod(), null);
        }

        public IList<IComment> GetComments()
        {
            return this.DoRemoteFunction<IList<IComment>>(MethodBase.GetCurrentMethod());
        }

        public override void SetTransport(IClientTransport transport)
        {
            base.SetTransport(transport);
        }

        public IComment GetComment(DateTime date, double maxDiffMinutes)
        {
            return this.DoRemoteFunction<IComment>(MethodBase.GetCurrentMethod(), date, maxDiffMinutes);
        }

        public IComment UpdateComment(IComment comment, CommentAction action)
        {
            return this.DoRemoteFunction<IComment>(MethodBase.GetCurrentMethod(), comment, action);
        }

        public bool HasBeenPersisted()
        {
            return this.DoRemoteFunction<bool>(MethodBase.GetCurrentMethod(), null);
        }

        /// <summary>
        /// Calls GetHost once per id, in order. The array therefore matches hostIDs in length and
        /// order, and holds null wherever GetHost returned null.
        /// </summary>
        public IHost[] GetHosts(int[] hostIDs)
        {
            var the_return = new List<IHost>();
            foreach (var id in hostIDs)
            {
                the_return.Add(this.GetHost(id));
            }

            return the_return.ToArray();
        }

        public IHostEvents GetHostEvents(int hostID)
        {
            IHostEvents result;
            // A null from the server is not stored, so that id is fetched again on the next call.
            if (!this._hostEvents.TryGetValue(hostID, out result))
            {
                result = this.DoRemoteFunction<IHostEvents>(MethodBase.GetCurrentMethod(), hostID);
                if (result != null)
                {
                    this._hostEvents.Add(hostID, result);
                }
            }

            return result;
        }

        public void ReResolveDnsName(int hostID)
        {
            this.DoRemoteFunction(MethodBase.GetCurrentMethod(), hostID);
        }

        public void RenameHost(int hostID, string name)
        {
            // update the cached host
            IHost cachedValue;
            // The cached alias changes before the remote rename, so local readers see the new name
            // at once. Only AliasName is touched; HostName keeps its value.
            if (this._hostDictionary.TryGetValue(hostID, out cachedValue))
            {
                cachedValue.AliasName = name;
            }

            this.DoRemoteFunction(MethodBase.GetCurrentMethod(), hostID, name);
        }

        public void SetCustomValue(int hostID, string key, string val)
        {
            this.DoRemoteFunction(MethodBase.GetCurrentMethod(), hostID, key, val);
        }

        public string GetCustomValue(int hostID, string key)
        {
            return this.DoRemoteFunction<string>(MethodBase.GetCurrentMethod(), hostID, key);
        }

        public string GetCsvString(bool wideFormat, string dateFormat, long focusDateStart, long focusDateEnd)
        {
            return this.DoRemoteFunction<string>(MethodBase.GetCurrentMethod(), wideFormat, dateFormat,
                                                 focusDateStart,
                                                 focusDateEnd);
        }

        public bool HostHasAlert(int hostID)
        {
            // A value pushed by HostHasAlertChanged is used when there is one.
            bool hasAlert;
            // Server answers are not stored here; only pushed changes fill _hostAlertCache.
            if (this._hostAlertCache.TryGetValue(hostID, out hasAlert))
            {
                return hasAlert;
            }

            return this.DoRemoteFunction<bool>(MethodBase.GetCurrentMethod(), hostID);
        }

        /// <summary>
        /// Does not touch _hostAlertCache; the local value changes only when OnHostHasAlertChanged
        /// runs.
        /// </summary>
        public void SetHostHasAlert(int hostID, bool hasAlert)
        {
            this.DoRemoteFunction(MethodBase.GetCurrentMethod(), hostID, hasAlert);
        }

        private void OnHostHasAlertChanged(IHostHasAlertChangedArgs args)
        {
            // The indexer adds or overwrites, so the latest pushed value for a host wins.
            this._hostAlertCache[args.HostID] = args.HasAlert;
        }

        /// <summary>
        /// hostIDs and StatDefIDs are forwarded unchanged alongside the time range.
        /// </summary>
        public IRouteHostStats GetTraceStatsByHostIDs(int[] hostIDs, DateTime startDatime, DateTime endDatime, int[] StatDefIDs)
        {
            return this.DoRemoteFunction<IRouteHostStats>(MethodBase.GetCurrentMethod(), hostIDs, startDatime, endDatime, StatDefIDs);
        }

        public IRouteHostStats GetTraceStats(DateTime startDatime, DateTime endDatime, int[] StatDefIDs)
        {
            return this.DoRemoteFunction<IRouteHostStats>(MethodBase.GetCurrentMethod(), startDatime, endDatime, StatDefIDs);
        }

        /// <summary>
        /// All five arguments, including ticksPerPoint and includeJitter, are forwarded unchanged.
        /// </summary>
        public IDataPointBuckets GetDataPointBuckets(int hostID, DateTime startTime, DateTime endTime, long ticksPerPoint, bool includeJitter)
        {
            return this.DoRemoteFunction<IDataPointBuckets>(MethodBase.GetCurrentMethod(), hostID, startTime, endTime, ticksPerPoint, includeJitter);
        }

        public void PersistEntities(string progressLoaderID)
        {
            this.DoRemoteFunction(MethodBase.GetCurrentMethod(), progressLoaderID);
        }

        public bool RequiresEntireDataAggregation()
        {
            return this.DoRemoteFunction<bool>(MethodBase.GetCurrentMethod(), null);
        }

        /// <summary>
        /// progressInfo defaults to null and is forwarded as given.
        /// </summary>
        public void ProcessSampleSetAggregation(ProgressInfo progressInfo = null)
        {
            this.DoRemoteFunction(MethodBase.GetCurrentMethod(), progressInfo);        
        }
 

        public bool IsUsingCustomColumnValues()
        {
            return this.DoRemoteFunction<bool>(MethodBase.GetCurrentMethod(), null);
        }
        #endregion zzModel
    }
}
