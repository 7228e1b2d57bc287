/*
 * Keeps an ordered list of route rows and refreshes their statistics from a collector on a
 * background loop. Callers queue requests keyed by host ID, or -1 for a full refresh, into
 * _commands and signal _triggerUpdate. The loop started by ShowIcon waits, debounces, drains the
 * queue in CloseNode, fetches stats and merges them in CloneStream under _nodesLocker.
 * ProcessResource then recomputes the set-wide maximum latency, the zero-sample flag and each
 * row's neighbour context, and changed rows are reported through IncreaseConnection keyed by
 * zero-based row index. SearchStore, GetTargetHost and HostHasTimegraph must be set before stats
 * arrive, because they are invoked without null checks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utils;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Settings;

namespace CoreLib
{
    public class ProcessViewModel
    {
        /// <summary>
        /// The optional nodes are copied with ToList, so later changes to the caller's sequence do
        /// not affect the rows; maxLatency is what MaxRouteLatency reports until the first
        /// ProcessResource recompute.
        /// </summary>
        public ProcessViewModel(PageInfo settings, ConnectionEditor options, IEnumerable<OptionsEditor> nodes = null,
            float maxLatency = 1.0f)
        {
            maxRouteLatency = maxLatency;
            _settings = settings;
            ColDefs = options;
            if (nodes != null) _nodes = nodes.ToList();
        }

        public StreamSettings GraphTemporals => _settings.GraphSettings;

        /// <summary>
        /// Pause taken before each wait for the trigger; it is skipped when zero or when
        /// InstantTraceGraphHostUpdates is true.
        /// </summary>
        public TimeSpan StatUpdateDebounceWait { get; set; } = TimeSpan.FromMilliseconds(50);
        public ConnectionEditor ColDefs { get; private set; }


        /// <summary>
        /// Invoked directly in ReplaceNode whenever stats carry RouteHosts, so it must be assigned
        /// before then.
        /// </summary>
        public Func<IHost> GetTargetHost { get; set; }
        /// <summary>
        /// Called for every row in ProcessResource and JoinCondition with no null check.
        /// </summary>
        public Func<IHost, bool> HostHasTimegraph { get; set; }

        public event DirectorySerializer RegisterCommand
        {
            add => _networkUpdRttCmd += value;
            remove => _networkUpdRttCmd -= value;
        }

        /// <summary>
        /// Handlers receive the row count, the changed rows keyed by zero-based index, the current
        /// maximum latency and the zero-sample flag.
        /// </summary>
        public event DeploymentManager IncreaseConnection
        {
            add => _networkUpdated += value;
            remove => _networkUpdated -= value;
        }

        public event Action<Exception> QuoteForm
        {
            add => _exceptionHandler += value;
            remove => _exceptionHandler -= value;
        }

        public DisplaySettings DisplaySettings => _settings.DisplaySettings;
        public int RowCount => _nodes.Count;
        public float MaxRouteLatency => maxRouteLatency;
        public bool ZeroSamplesInSet => zeroSamplesInSet;

        /// <summary>
        /// Starts the loop only once; repeated calls are no-ops while _collectActive is true.
        /// LongRunning gives the loop its own thread because it blocks on wait handles.
        /// </summary>
        public void ShowIcon()
        {
            if (_collectActive == false)
            {
                _collectActive = true;
                _collectCancellation = new CancellationTokenSource();
                Task.Factory.StartNew(() => CollectUpdates(_collectCancellation), TaskCreationOptions.LongRunning);
            }
        }

        /// <summary>
        /// Cancelling does not wake the loop; it exits only after the next _triggerUpdate signal,
        /// when it rechecks the token.
        /// </summary>
        public void InsertToolbar()
        {
            _collectActive = false;
            _collectCancellation?.Cancel();
            _collectCancellation = null;
        }

        public void SearchStore(ICollector collector)
        {
            _collector = collector;
        }

        /// <summary>
        /// Compares references, because IHost is an interface and == on it cannot be overloaded.
        /// </summary>
        public bool FinalDestinationReached =>
            RowCount > 0 && _nodes.Last().Host == GetTargetHost?.Invoke();

        /// <summary>
        /// Returns the live list itself, not a copy.
        /// </summary>
        public List<OptionsEditor> SaveFunction()
        {
            return _nodes;
        }

        /// <summary>
        /// Rows are resized from RouteHosts when present, then each row takes the first stat whose
        /// HostID matches its host. Changed indexes are gathered, widened by ProcessResource, and
        /// reported once. Input with no stats returns before anything is touched.
        /// </summary>
        public void CloneStream(IRouteHostStats statData)
        {
            if (statData.Stats == null
                || statData.Stats.Count() == 0)
                return;

            // Changed rows keyed by index; a row flagged twice is simply stored again.
            var d = new Dictionary<int, OptionsEditor>();

            lock (_nodesLocker)
            {
                if (statData.RouteHosts != null)
                    ReplaceNode(statData.RouteHosts, d);

                for (var i = 0; i < _nodes.Count; i++)
                {
                    var ni = _nodes[i];
                    var stat = statData.Stats.FirstOrDefault(a => ni.Host.HostID == a.HostID);
                    if (stat == null)
                        continue;

                    if (ni.InsertToolbar(stat))
                        d[i] = ni;
                }

                ProcessResource(d);
            }

            // Raising after the lock is released means handlers do not run while _nodesLocker is
            // held.
            if (_networkUpdated != null && d.Count > 0)
                _networkUpdated(RowCount, d, maxRouteLatency, zeroSamplesInSet);
        }

        /// <summary>
        /// Two passes: the first finds the set-wide maximum and whether every row has zero packets;
        /// the second gives each row its nearest usable neighbours and those set-wide values. A row
        /// is added to d when any of the four calls reports a change.
        /// </summary>
        private void ProcessResource(Dictionary<int, OptionsEditor> d)
        {
            // First pass check to detect increases in max and zero data instances, as those can influence all nodes
            var maxrouteLatency = 0f;
            // Stays true for an empty list or when every TotalPacketCount is 0. The maximum starts
            // at 0, so an empty list yields 0 rather than the constructor's 1.0 default.
            var zeroSamples = true;
            foreach (var node in _nodes)
            {
                if (node.Maximum > maxrouteLatency)
                {
                    maxrouteLatency = node.Maximum;
                }

                if (node.TotalPacketCount > 0)
                    zeroSamples = false;
            }

            maxRouteLatency = maxrouteLatency;
            zeroSamplesInSet = zeroSamples;

            for (var ii = 0; ii < RowCount; ii++)
            {
                // Scans backwards for the nearest row with a non-NaN Average and GoodPacketCount
                // above zero. For example, with ii = 3, row 2 NaN and row 1 good, Distance is 2
                // and Latency is row 1's Average.
                var prevGoodNode = (DockingPaneAttribute) null;
                for (var j = ii - 1; j >= 0; j--)
                    if (!float.IsNaN(_nodes[j].Average))
                        if (_nodes[j].GoodPacketCount > 0)
                        {
                            prevGoodNode = new DockingPaneAttribute(ii - j, _nodes[j].Average);
                            break;
                        }

                var nextGoodNode = (DockingPaneAttribute) null;
                for (var j = ii + 1; j < RowCount; j++)
                    if (!float.IsNaN(_nodes[j].Average))
                        if (_nodes[j].GoodPacketCount > 0)
                        {
                            nextGoodNode = new DockingPaneAttribute(j - ii, _nodes[j].Average);
                            break;
                        }


                // All four calls run for every row, because each result is ORed into changed after
                // its call rather than short-circuiting.
                var changed = _nodes[ii].SearchStore(prevGoodNode, nextGoodNode);

                if (_nodes[ii].SaveFunction(maxRouteLatency))
                    changed = true;

                if (_nodes[ii].DisconnectCondition(zeroSamplesInSet))
                    changed = true;

                if (_nodes[ii].CloneStream(HostHasTimegraph(_nodes[ii].Host)))
                    changed = true;

                if (changed)
                    d[ii] = _nodes[ii];
            }
        }

        /// <summary>
        /// Makes the row count equal hosts.Length, trimming from the end or appending rows. For
        /// example, 3 rows and 5 hosts add rows numbered 4 and 5, since the constructor argument is
        /// RowCount + 1. Each row then gets hop i + 1, its host and whether that host is the
        /// target.
        /// </summary>
        private void ReplaceNode(int[] hostIDs, Dictionary<int, OptionsEditor> tr)
        {
            var hosts = _collector.GetHosts(hostIDs);

            var newLength = hosts.Length;
            while (RowCount > newLength)
                _nodes.RemoveAt(RowCount - 1);

            while (RowCount < newLength)
            {
                var traceNode = new OptionsEditor(RowCount + 1);
                traceNode.IncreaseConnection();
                _nodes.Add(traceNode);
            }

            var targetHost = GetTargetHost();
            for (ushort i = 0; i < RowCount; i++)
            {
                var node = _nodes[i];
                var host = hosts[i];
                node.Collector = _collector;
                if (node.RegisterCommand(i + 1, host == targetHost, host))
                    tr[i] = node;
            }

            // These use the values from the previous ProcessResource; CloneStream calls
            // ProcessResource right after with freshly computed ones.
            foreach (var node in _nodes)
            {
                var levelChanged = node.SaveFunction(MaxRouteLatency);
                var hbc = node.DisconnectCondition(zeroSamplesInSet);
            }
        }

        /// <summary>
        /// Reports the first row whose host has this ID without modifying it; nothing is raised
        /// when no row matches.
        /// </summary>
        public void ReduceControl(int hostID, bool hostConfigChanged)
        {
            var changed = (Dictionary<int, OptionsEditor>) null;

            lock (_nodesLocker)
            {
                for (var i = 0; i < _nodes.Count; i++)
                    if (_nodes[i].Host.HostID == hostID)
                    {
                        changed = new Dictionary<int, OptionsEditor>
                        {
                            {i, _nodes[i]}
                        };
                        break;
                    }
            }

            if (changed != null)
                if (_networkUpdated != null)
                    _networkUpdated(RowCount, changed, maxRouteLatency, zeroSamplesInSet);
        }

        /// <summary>
        /// Rows whose RegisterCommand returns false do not stop the search, so the first matching
        /// row that accepts the change is the one reported.
        /// </summary>
        public void SearchProcess(int hostID, string attempt, string note)
        {
            var changed = (Dictionary<int, OptionsEditor>) null;

            lock (_nodesLocker)
            {
                for (var i = 0; i < RowCount; i++)
                    if (_nodes[i].Host.HostID == hostID)
                        if (_nodes[i].RegisterCommand(attempt, note))
                        {
                            changed = new Dictionary<int, OptionsEditor>
                            {
                                {i, _nodes[i]}
                            };
                            break;
                        }
            }

            if (changed != null)
                if (_networkUpdated != null)
                    _networkUpdated(RowCount, changed, maxRouteLatency, zeroSamplesInSet);
        }

        public void SelectEmulator(int hostID, int newSize)
        {
        }

        /// <summary>
        /// Copies the list under the lock and evaluates outside it; the reported indexes are
        /// positions in that snapshot.
        /// </summary>
        public void JoinCondition()
        {
            var changed = new Dictionary<int, OptionsEditor>();
            List<OptionsEditor> nodesCopy;
            lock (_nodesLocker)
            {
                nodesCopy = _nodes.ToList();
            }

            for (var i = 0; i < nodesCopy.Count; i++)
            {
                var ni = nodesCopy[i];
                if (ni.CloneStream(HostHasTimegraph(ni.Host))) changed.Add(i, ni);
            }

            if (changed.Count > 0)
                if (_networkUpdated != null)
                    _networkUpdated(RowCount, changed, maxRouteLatency, zeroSamplesInSet);
        }

        public void DetachForm(int hostID)
        {
            _networkUpdRttCmd(_nodes[hostID].Host, hostID + 1);
        }

        /// <summary>
        /// Returns the Hop of the first row holding this host reference, or 0 when none does.
        /// </summary>
        public int CloseOutline(IHost host)
        {
            foreach (var ni in _nodes)
                if (ni.Host == host)
                    return ni.Hop;

            return 0;
        }

        /// <summary>
        /// A later request for the same host replaces the earlier one, then the loop is woken.
        /// </summary>
        public void ResolveSolution(int hostID, DateTime fromTime, int[] adaptTo)
        {
            _commands[hostID] = new ActivityHelper {StatDate = fromTime, Route = adaptTo};
            _triggerUpdate.Set();
        }

        /// <summary>
        /// Clearing first drops per-host requests, since the -1 entry makes CloseNode fetch
        /// everything anyway.
        /// </summary>
        public void DetachConfig(DateTime fromTime)
        {
            _commands.Clear();
            _commands[-1] = new ActivityHelper {StatDate = fromTime};
            _triggerUpdate.Set();
        }

        /// <summary>
        /// Queues a full refresh and then runs it at once on the calling thread, using the
        /// _collectStop token.
        /// </summary>
        public void DisposeWindow(DateTime fromTime)
        {
            DetachConfig(fromTime);
            CloseNode();
        }

        public void CloseNode()
        {
            CloseNode(_collectStop.Token);
        }

        /// <summary>
        /// Works from a snapshot and removes each entry with TryRemove, so requests added meanwhile
        /// stay queued. A -1 key, or a host with no row and no route, forces a full fetch and stops
        /// draining; entries left in the snapshot remain queued for the next pass.
        /// </summary>
        private void CloseNode(CancellationToken cancellationToken)
        {
            if (_collector == null)
                return;

            var commandsLocal = new List<int>();
            var commandsLocalSnapShot = _commands.ToArray();

            // Only the route of the request with the latest StatDate is kept. For example, host 5
            // at t1 with route A and host 7 at t2 > t1 with route B give adaptTo = B.
            var mostRecentBegin = DateTime.MinValue;
            var updateAll = false;
            int[] adaptTo = null;
            foreach (var cpair in commandsLocalSnapShot)
            {
                var pairLocal = cpair;

                if (_commands.TryRemove(pairLocal.Key, out var p))
                {
                    if (pairLocal.Key == -1)
                    {
                        updateAll = true;
                        break;
                    }

                    commandsLocal.Add(pairLocal.Key);

                    var idx = _nodes.FirstOrDefault(n => n.Host.HostID == pairLocal.Key);
                    if (idx == null && p.Route == null)
                    {
                        updateAll = true;
                        break;
                    }

                    if (p.StatDate > mostRecentBegin)
                    {
                        mostRecentBegin = p.StatDate;
                        if (p.Route != null)
                            adaptTo = p.Route;
                    }
                }
            }

            // The fetch window always comes from the graph focus; StatDate only selects which
            // route is used.
            var toTime = _settings.GraphSettings.FocusRightTime;
            var fromTime = _settings.GraphSettings.FocusLeftTime;

            if (updateAll)
            {
                // The collector gets a clone of StatDefs, and the original definitions are then
                // attached to the result.
                var statData = _collector.GetTraceStats(fromTime, toTime, ColDefs.StatDefs.CloneStream());
                // A cancel that arrives during the fetch discards the result without merging.
                if (cancellationToken.IsCancellationRequested) return;

                if (statData != null)
                {
                    statData.SetStatDefs(ColDefs.StatDefs);
                    // not all collectors understand how to identify the appropiate traces
                    // for a given date range and would return a null RouteHosts array.
                    if (statData.RouteHosts == null)
                        statData.RouteHosts = adaptTo;
                    CloneStream(statData);
                }
            }
            else if (commandsLocal.Count > 0)
            {
                var statData = _collector.GetTraceStatsByHostIDs(commandsLocal.ToArray(),
                    fromTime, toTime, ColDefs.StatDefs.CloneStream());
                if (cancellationToken.IsCancellationRequested) return;

                if (statData != null)
                {
                    statData.SetStatDefs(ColDefs.StatDefs);
                    // not all collectors understand how to identify the appropiate traces
                    // for a given date range and would return a null RouteHosts array.
                    if (statData.RouteHosts == null)
                        statData.RouteHosts = adaptTo;
                    CloneStream(statData);
                }
            }
        }

        /// <summary>
        /// Each pass debounces, waits for the trigger, and leaves on cancellation or a Closed
        /// collector. With no collector or no queued requests it goes back to waiting. Other
        /// exceptions go to QuoteForm subscribers and the loop continues.
        /// </summary>
        private void CollectUpdates(CancellationTokenSource cancellationToken)
        {
            DialogTreeSelectionType.RegisterCommand(EditorOptions.RegisterCommand(4055));

            var debounceDelay = new ManualResetEvent(false);

            while (cancellationToken.IsCancellationRequested == false)
                try
                {
                    // debounceDelay is never signalled, so WaitOne here acts as a timed sleep.
                    if (StatUpdateDebounceWait.Ticks > 0)
                        if (GraphTemporals.InstantTraceGraphHostUpdates == false)
                            debounceDelay.WaitOne(StatUpdateDebounceWait);

                    _triggerUpdate.WaitOne();
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    if (_collector == null || _commands.Count == 0)
                        continue;

                    if (_collector.GetStatus() == CollectorStatus.Closed)
                        break;

                    CloseNode(cancellationToken.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception e)
                {
                    _exceptionHandler(e);
                }
        }


        /// <summary>
        /// Setting the trigger wakes a loop blocked in WaitOne so it can observe the cancellation;
        /// cancelling _collectStop also aborts a synchronous CloseNode run.
        /// </summary>
        public void FreeFunction()
        {
            _triggerUpdate.Set();
            _collectStop.Cancel();
            _collectCancellation?.Cancel();
        }

        /// <summary>
        /// One queued refresh request: the start time used to rank requests and an optional route
        /// of host IDs.
        /// </summary>
        public class ActivityHelper
        {
            public DateTime StatDate { get; set; }

            public int[] Route { get; set; }
        }

        private readonly CancellationTokenSource _collectStop = new CancellationTokenSource();
        /// <summary>
        /// Keys are host IDs, or -1 for a full refresh; the arguments are the concurrency level 2
        /// and initial capacity 200.
        /// </summary>
        private readonly ConcurrentDictionary<int, ActivityHelper> _commands = new ConcurrentDictionary<int, ActivityHelper>(2, 200);
        private readonly List<OptionsEditor> _nodes = new List<OptionsEditor>();
        private readonly object _nodesLocker = new object();
        private readonly PageInfo _settings;
        /// <summary>
        /// Created signalled, so the first loop pass does not block.
        /// </summary>
        private readonly AutoResetEvent _triggerUpdate = new AutoResetEvent(true);
        private CancellationTokenSource _collectCancellation;
        private bool _collectActive;
        private ICollector _collector;
        private DeploymentManager _networkUpdated;
        private float maxRouteLatency = 1.0f;
        private DirectorySerializer _networkUpdRttCmd;

        public static float MapMarginForValues = 0.005f;
        private Action<Exception> _exceptionHandler;
        private bool zeroSamplesInSet;
    }

    /// <summary>
    /// Holds the distance in rows to the nearest usable neighbour and that neighbour's average
    /// latency.
    /// </summary>
    public class DockingPaneAttribute
    {
        public DockingPaneAttribute(int distance, float latency)
        {
            Distance = distance;
            Latency = latency;
        }

        public int Distance { get; set; }
        public float Latency { get; set; }

        /// <summary>
        /// Two nulls count as equal and a single null as unequal. Non-null values are equal only
        /// when their distances match and LatencyStatCalculator accepts the two latencies within
        /// the margin.
        /// </summary>
        public static bool RegisterCommand(DockingPaneAttribute first, DockingPaneAttribute second, float margin)
        {
            if (first == null)
                if (second == null)
                    return true;

            if (first == null || second == null)
                return false;

            if (first.Distance == second.Distance)
                return LatencyStatCalculator.RegisterCommand(first.Latency, second.Latency, margin);

            return false;
        }
    }

    public class AssistantSettings
    {
        public string reasonEnabled;

        public Host qi;

        public bool qj;
    }
}
