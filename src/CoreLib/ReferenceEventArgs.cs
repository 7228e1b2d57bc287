/*
 * Keeps one ProcessTrace time graph per host in a concurrent map, plus a second map from a key
 * built from collector ID and host ID back to the host, so that incoming traces can be routed to
 * their graph. CloseNode either highlights an existing graph or builds one through
 * ProcessResource, which wires the graph's events back into this class and raises QuoteForm with
 * an "added" record; ListRegistry disposes a graph, removes it from both maps and raises a
 * "removed" record. A view change reported by one graph goes through ResolveSolution into
 * CloseOutline, which pushes the right edge and period to every graph and reports the range
 * through RegisterCommand. The _isMouseUp flag stops that push from re-entering itself. AttachView
 * applies arriving traces to their graph, and ReplaceNode supplies every created graph's latency
 * scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seldevel.Model;
using Seldevel.Controller;
using Seldevel.Licensing;
using System.Collections.Concurrent;

namespace CoreLib
{
	
    public class ReferenceEventArgs {
        public delegate void ActionList(DateTime ViewLeftTime, DateTime ViewRightTime);
        public delegate int AssistantQueue(IHost host, string collectorID);
		public delegate void PartitionLayout(DateTime ViewRightTime) ;
        public delegate void PcitureSet(DateTime ViewLeftTime, DateTime ViewRightTime);

        public event ActionList RegisterCommand;
		public event PartitionLayout IncreaseConnection;
        public event Action<StoreTable> QuoteForm;
        public event PcitureSet ShowIcon;
        public event TextFileSerializer InsertToolbar;
        public event Action<string, int> SearchStore;

        public AssistantQueue GetHopCount;
        /// <summary>
        /// mh reads and writes the same delegate field as GetHopCount, so setting either one
        /// replaces the other.
        /// </summary>
        public AssistantQueue mh { get => GetHopCount; set => GetHopCount = value; }

        /// <summary>
        /// Keys come from ProcessTrace.RebuildBuilder(collectorID, hostID), the same builder
        /// DetachConfig uses for lookups. Entries are added only when a graph is added, and
        /// ListRegistry removes them using the graph's Key.
        /// </summary>
        private ConcurrentDictionary<string, IHost> _hostMappedByCollectorID = new ConcurrentDictionary<string, IHost>();
        private ConcurrentDictionary<IHost, ProcessTrace> _timeGraphVmMappedByHost
            = new ConcurrentDictionary<IHost, ProcessTrace>();

        /// <summary>
        /// One SelectionManager is handed to every graph created here, and ResolveSolution sets its
        /// ForTimeSpan when a graph changes its period.
        /// </summary>
        private SelectionManager _selectionManager = new SelectionManager();

        private PageInfo _pageInfo;
        /// <summary>
        /// Re-entry guard held during JoinCondition and CloseOutline: if setting a graph's view
        /// raises another view change back into this class, the nested call returns at once instead
        /// of looping.
        /// </summary>
        private bool _isMouseUp;
        private IPingServer _pingServer;
        /// <summary>
        /// Last shared scale chosen in mode -2; it starts at 0, so the first computed value always
        /// counts as a change.
        /// </summary>
        private float _lastScaleLatency;

        public ReferenceEventArgs(IPingServer pingServer, PageInfo pageInfo, bool forSummary, LicenseStatusMode effectiveMode)
        {
            _pingServer = pingServer;
            _pageInfo = pageInfo;
            ForSummary = forSummary;
            EffectiveMode = effectiveMode;
        }

        /// <summary>
        /// Counts graphs, which is also the number of hosts that have one.
        /// </summary>
        public int Count
        {
            get
            {
                return _timeGraphVmMappedByHost.Count;
            }
        }

        private bool _isLoading = false;
        /// <summary>
        /// Backed by _isLoading and set only by the constructor. When true, route graphs are
        /// switched off and ReplaceNode skips the shared scale.
        /// </summary>
        public bool ForSummary
        {
            get
            {
                return _isLoading;
            }
            private set
            {
                _isLoading = value;
            }
        }

        private LicenseStatusMode _licenseStatusMode;
		public LicenseStatusMode EffectiveMode
        {
            get
            {
                return _licenseStatusMode;
            }
            private set
            {
                _licenseStatusMode = value;
            }
        }

        /// <summary>
        /// Calls LoadEmulator on every graph; no graph is added or removed.
        /// </summary>
        public void SaveFunction()
        {
            foreach (var emulator in _timeGraphVmMappedByHost)
            {
                emulator.Value.LoadEmulator();
            }
        }

        public void DisconnectCondition()
        {
            this.CloneStream();
        }

        public void CloneStream()
        {
            // Every graph is disposed before the map is cleared. The collector lookup map is
            // cleared as well.
            foreach (var emulator in _timeGraphVmMappedByHost)
            {
                emulator.Value.Dispose();
            }
            // The maps are cleared without raising QuoteForm, so listeners get no "removed"
            // records here, unlike with ListRegistry.
            _timeGraphVmMappedByHost.Clear();
            _hostMappedByCollectorID.Clear();
        }

        /// <summary>
        /// With the default returning 0, the height tests in ProcessResource pass only when the
        /// hide height is zero or less, because 0 divided by any count is 0.
        /// </summary>
        public Func<int> GetControlHeight { get; set; } = () => 0;

        public Func<int> GetHeightFromSettings { get; set; } = () => 0;

        /// <summary>
        /// Builds, wires and registers a graph for a host. The jitter and route lambdas are
        /// evaluated whenever the graph asks, using the map count at that moment. Example: control
        /// height 600 with 2 graphs gives 600 / 3 = 200 per graph, which passes a hide height of
        /// 150.
        /// </summary>
        private ProcessTrace ProcessResource(IHost host, string collectorID)
        {
            // New the time graph for the new host.
            ProcessTrace timegraph = new ProcessTrace
            {
                IsJitterEnabled = () =>
                    this.EffectiveMode == LicenseStatusMode.Professional
                    && this._pageInfo.io.ShowJitterGraphs
                    && (GetControlHeight() / (this._timeGraphVmMappedByHost.Count + 1))
                        >= this._pageInfo.io.JitterHideHeight,
                IsRouteGraphEnabled = () =>
                    this.EffectiveMode == LicenseStatusMode.Professional
                    && this._pageInfo.io.ShowRouteGraph
                    && (GetControlHeight() / (this._timeGraphVmMappedByHost.Count + 1))
                        >= this._pageInfo.io.RouteHideHeight
                    && !this.ForSummary,
                MaxLatencyGetter = ReplaceNode
            };

            // An unknown collector returns null before the graph is wired or stored, so nothing is
            // registered and no event is raised.
            var collector = _pingServer.GetCollectorByID(collectorID);
            if (collector == null)
            {
                return null;
            }

            timegraph.AllocateForm(collector, host, _selectionManager, _pageInfo.queuing, EffectiveMode);
            // Without a GetHopCount delegate, the hop number starts at 0.
            var hopCount = GetHopCount?.Invoke(host, collectorID) ?? 0;
            // Graph errors reach InsertToolbar through SearchProcess; view changes go to
            // ResolveSolution, right-edge changes to IncreaseConnection through SelectEmulator,
            // and ReduceControl removes the graph.
            timegraph.RegisterCommand += SearchProcess;
            timegraph.HopNumber = hopCount;
            timegraph.InsertToolbar += ResolveSolution;
            timegraph.DisconnectCondition += SelectEmulator;
            timegraph.ReduceControl += ReduceControl;
            // The graph's own QuoteForm is turned into SearchStore with its collector ID and host
            // ID.
            timegraph.QuoteForm += () => {
                SearchStore?.Invoke(timegraph.Collector.CollectorID, timegraph.Host.HostID);
            };

            // The new graph is not in the map yet, so only the existing graphs are recomputed
            // here. A result of 0 keeps the old hop number, and an exception from one host is
            // reported through InsertToolbar without stopping the loop.
            if (this.GetHopCount != null)
            {
                // Update other hosts' hopCount.
                foreach (var item in this._timeGraphVmMappedByHost)
                {
                    try
                    {
                        var ret = GetHopCount(item.Key, item.Value?.Collector?.CollectorID);
                        if (ret != 0)
                        {
                            item.Value.HopNumber = ret;
                        }
                    }
                    catch(Exception ex)
                    {
                        InsertToolbar?.Invoke(ex);
                    }
                }
            }

            // The collector key is recorded only when the host was actually added, so both maps
            // gain an entry together.
            if(this._timeGraphVmMappedByHost.TryAdd(host, timegraph))
            {
                var ret = this._hostMappedByCollectorID.TryAdd(ProcessTrace.RebuildBuilder(collectorID, host.HostID), host);
            }

            QuoteForm?.Invoke(new StoreTable()
            {
                NewTimeGraphVM = timegraph,
                CollectorID = collectorID, 
                HostID = host.HostID,
                TimegraphAdded = true
            });

            return timegraph;
        }

        /// <summary>
        /// Assigned as MaxLatencyGetter to every graph built here. A positive ScaleSampleTimesMS is
        /// a fixed scale, so 250 returns 250. Mode -2 outside summary shares one scale across
        /// graphs. Every other case, including a null _pageInfo, falls back to the asking graph's
        /// own MaxLatency, or 10 when that is not positive.
        /// </summary>
        public float ReplaceNode(ProcessTrace host)
        {
            if (this._pageInfo != null)
            {
                switch (this._pageInfo.io.ScaleSampleTimesMS)
                {
                    case -2:
                        if (!this.ForSummary)
                        {
                            float latency = 0;
                            // Graphs are scanned from the highest hop number down, and the first
                            // positive MaxLatency wins. Example: hop 3 with 0, hop 2 with 40 and
                            // hop 1 with 90 gives 40.
                            foreach (var vm in this._timeGraphVmMappedByHost.Values.OrderByDescending(p => p.HopNumber))
                            {
                                if (vm.MaxLatency > 0)
                                {
                                    latency = vm.MaxLatency;
                                    break;
                                }
                            }
                            if (latency <= 0)
                            {
                                latency = 10;
                            }
                            // Create a share transform of latencies among hops.
                            // If the max latency changed, then refresh graph and transform.
                            if (this._lastScaleLatency != latency)
                            {
                                _lastScaleLatency = latency;

                                // Refresh graph and transform.
                                foreach (var vm in this._timeGraphVmMappedByHost.Values.Where(p => p != host).OrderByDescending(p => p.HopNumber))
                                {
                                    vm.DisposeWindow();
                                }
                            }
                            return this._lastScaleLatency;
                        }
                        break;
                    default:
                        if (this._pageInfo.io.ScaleSampleTimesMS > 0)
                        {
                            return this._pageInfo.io.ScaleSampleTimesMS;
                        }
                        break;
                }
            }

            var p_latency = host.MaxLatency;
            if (p_latency > 0)
            {
                return p_latency;
            }
            return 10;
        }

        /// <summary>
        /// Handles a graph's ReduceControl event by removing that graph's host, which disposes the
        /// graph and raises the "removed" record.
        /// </summary>
        private void ReduceControl(ProcessTrace t)
        {
            ListRegistry(t.Host);
        }

        private void SearchProcess(Exception ex)
        {
            if (this.InsertToolbar != null)
            {
                this.InsertToolbar(ex);
            }
        }

        /// <summary>
        /// Forwards a graph's new right edge to IncreaseConnection; nothing happens without
        /// subscribers.
        /// </summary>
        private void SelectEmulator(DateTime viewRightTime)
        {
            if (this.IncreaseConnection != null)
            {
                this.IncreaseConnection (viewRightTime);
                return;
            }
        }

        /// <summary>
        /// Sets the same period on every graph, ignored while another view push is running.
        /// </summary>
        public void JoinCondition(TimeSpan viewPeriod)
        {
            if (this._isMouseUp)
            {
                return;
            }

            this._isMouseUp = true;
            try
            {
                foreach (var emu in this._timeGraphVmMappedByHost)
                {
                    emu.Value.ViewPeriod = viewPeriod;
                }
            }
            finally
            {
                this._isMouseUp = false;
            }
        }

        /// <summary>
        /// Calls CloseOutline on every graph.
        /// </summary>
        public void DetachForm()
        {
            foreach (var emu in this._timeGraphVmMappedByHost)
            {
                emu.Value.CloseOutline();
            }
        }

        public void CloseOutline(ProcessTrace ViewLeftTime, DateTime viewRightTime)
        {
            // A zero period makes CloseOutline keep the period of the first graph it visits.
            this.CloseOutline(ViewLeftTime, viewRightTime, TimeSpan.Zero);
        }

        public void CloseOutline(ProcessTrace ViewLeftTime, DateTime viewRightTime, TimeSpan viewPeriod)
        {
            if (this._isMouseUp)
            {
                return;
            }

            this._isMouseUp = true;

            // Outside live scrolling, the shared queuing state stores the requested right edge; in
            // live scrolling it is left to the graphs.
            if (!this._pageInfo.queuing.IsLiveScrolling)
            {
                this._pageInfo.queuing.TimeGraphRightTime = viewRightTime; //avoid triggering autoscrolling
            }

            this._pageInfo.queuing.TimeGraphPeriod = viewPeriod;

            try
            {
                foreach (var emu in this._timeGraphVmMappedByHost)
                {
                    // Outside live scrolling, a request past a graph's newest data is clamped to
                    // that newest time. Example: newest data at 50 s and a request for 60 s gives
                    // 50 s, while a request for 45 s stays 45 s. In live scrolling, the newest
                    // time is used unless the graph has never received data.
                    if (!this._pageInfo.queuing.IsLiveScrolling)
                    {
                        if (viewRightTime >= emu.Value.MostRecentTime)
                        {
                            if (emu.Value.MostRecentTime!= DateTime.MinValue)
                            {
                                emu.Value.ViewRightTime = emu.Value.MostRecentTime;
                            }
                            else
                            {
                                emu.Value.ViewRightTime = viewRightTime;
                            }
                        }
                        else
                        {
                            emu.Value.ViewRightTime = viewRightTime;
                        }
                    }
                    else
                    {
                        if (emu.Value.MostRecentTime != DateTime.MinValue)
                        {
                            emu.Value.ViewRightTime = emu.Value.MostRecentTime;
                        }
                        else
                        {
                            emu.Value.ViewRightTime = viewRightTime;
                        }
                    }

                    // since viewPeriod was set before ViewRightTime, the ViewLeftTime needs to be corrected here.
                    if (viewPeriod == TimeSpan.Zero)
                    {
                        viewPeriod = emu.Value.ViewPeriod;
                    }
                    emu.Value.ViewPeriod = viewPeriod;
                }

                if (this.RegisterCommand != null)
                {
                    // The range reported uses the requested right edge, not the per-graph clamped
                    // one. Example: right edge 60 s with period 30 s reports 30 s to 60 s.
                    var ViewLeftTime_leftTime = viewRightTime - viewPeriod;
                    this.RegisterCommand(ViewLeftTime_leftTime, viewRightTime);
                }
            }
            finally
            {
                this._isMouseUp = false;
            }
        }

        /// <summary>
        /// The first parameter is the graph that changed. Live scrolling turns on when its right
        /// edge is at or past its newest data, and this is decided only when both times are known.
        /// The period is then synced to the other graphs.
        /// </summary>
        private void ResolveSolution(ProcessTrace ViewLeftTime, DateTime viewRightTime, TimeSpan viewPeriod)
        {
            if (ViewLeftTime.MostRecentTime != DateTime.MinValue)
            {
                if (ViewLeftTime.ViewRightTime != DateTime.MinValue)
                {
                    this._pageInfo.queuing.IsLiveScrolling = ViewLeftTime.ViewRightTime >= ViewLeftTime.MostRecentTime;
                }
            }

            //Sync other hosts to the new viewPeriod...
            _selectionManager.ForTimeSpan = viewPeriod;

            CloseOutline(ViewLeftTime, viewRightTime, viewPeriod);

        }

        /// <summary>
        /// Returns null when no host was registered under the collector and host pair.
        /// </summary>
        private IHost DetachConfig(string collectorID, int hostID)
        {
            var key = ProcessTrace.RebuildBuilder(collectorID, hostID);
            IHost host = null;
            bool got = this._hostMappedByCollectorID.TryGetValue(key, out host);
            return host;
        }

        /// <summary>
        /// Works as a toggle: a host that already has a graph loses it; otherwise a graph is
        /// created or highlighted through CloseNode.
        /// </summary>
        public void DisposeWindow(IHost host, string collectorID)
        {
            if (this._timeGraphVmMappedByHost.ContainsKey(host))
            {
                ListRegistry(host);
            }
            else
            {
                var timegraphVM = this.CloseNode(host, collectorID);
            }
        }

        /// <summary>
        /// An existing graph is only highlighted. A new one needs CanShowTimegraph to agree, and
        /// the result is null when it refuses or when the collector is unknown.
        /// </summary>
        public ProcessTrace CloseNode(IHost host, string collectorID)
        {
            ProcessTrace timegraphVM;
            if (this._timeGraphVmMappedByHost.TryGetValue(host, out timegraphVM))
            {
                timegraphVM.IsHighlighted = true;
                return timegraphVM;
            }
            else if (this.CanShowTimegraph(host, collectorID))
            {
                return ProcessResource(host, collectorID);
            }

            return null;

        }

        /// <summary>
        /// By default every host may get a graph.
        /// </summary>
        public TemplateContext CanShowTimegraph { get; set; } = (host, collectorID)
            => true;

        /// <summary>
        /// Returns whichever graph the map enumerates first, which has no defined order, or null
        /// when there are none.
        /// </summary>
        public ProcessTrace RebuildBuilder()
        {
            foreach (var vm in this._timeGraphVmMappedByHost)
            {
                return vm.Value;
            }
            return null;
        }

        /// <summary>
        /// Returns null when the host has no graph.
        /// </summary>
        public ProcessTrace FreeFunction(IHost host)
        {
            ProcessTrace timegraph;
            if (!this._timeGraphVmMappedByHost.TryGetValue(host, out timegraph))
            {
                timegraph = null;
            }
            return timegraph;
        }

        /// <summary>
        /// Linear scan over the graphs that returns the first match on both IDs.
        /// </summary>
        public ProcessTrace FreeFunction(int hostID, string collectorID)
        {
            // Try to find a timegraph by hostID and collectorID.
            return this._timeGraphVmMappedByHost.Values.FirstOrDefault(p => p.Host.HostID == hostID && p.Collector.CollectorID == collectorID);
        }

        public bool AllocateForm(IHost host)
        {
            // A null key would make ConcurrentDictionary.ContainsKey throw, so null is answered
            // with false first.
            if (host == null)
            {
                return false;
            }
            return this._timeGraphVmMappedByHost.ContainsKey(host);
        }

        public bool AllocateForm(int hostID, string collectorID)
        {
            return this._timeGraphVmMappedByHost.Any(p => p.Value.Host.HostID == hostID
                && p.Value.Collector.CollectorID == collectorID);
        }

        public void ListRegistry(int hostID, string collectorID)
        {

            // FirstOrDefault on key/value pairs gives a default pair with a null Key when nothing
            // matches, which the next test catches.
            var hostKVP = this._timeGraphVmMappedByHost.FirstOrDefault(p => p.Key.HostID == hostID
                && p.Value.Collector.CollectorID == collectorID);

            if (hostKVP.Key != null)
            {
                this.ListRegistry(hostKVP.Key);
            }
        }

        public void ListRegistry(IHost host)
        {
            if (this._timeGraphVmMappedByHost.ContainsKey(host))
            {
                // The graph is disposed before it is removed. The collector entry is removed by
                // the graph's Key, and the "removed" record carries the collector ID taken from
                // the graph.
                this._timeGraphVmMappedByHost[host].Dispose();
                ProcessTrace timegraph;
                var removed = this._timeGraphVmMappedByHost.TryRemove(host, out timegraph);
                IHost value;
                this._hostMappedByCollectorID.TryRemove(timegraph.Key, out value);
                QuoteForm?.Invoke(new StoreTable()
                {
                    TimegraphAdded = false,
                    HostID = host.HostID,
                    CollectorID = timegraph.Collector.CollectorID
                });
            }
        }

        public List<IHost> ClosePciture()
        {
            var hostSet = new List<IHost>();
            foreach (var host in this._timeGraphVmMappedByHost)
            {
                // Hosts are read from each graph's Host property, not from the map keys.
                hostSet.Add(host.Value.Host);
            }
            return hostSet;
        }

        public ICollection<ProcessTrace> TestXmlFile()
        {
            return this._timeGraphVmMappedByHost.Values;
        }

        public bool HasTimeGraphs
        {
            get
            {
                return this._timeGraphVmMappedByHost.Count > 0;
            }
        }

        /// <summary>
        /// Routes one trace to its graph through the collector map and does nothing if either
        /// lookup fails. In live scrolling (with the flag set), the point is added and the view
        /// follows newer data. Otherwise only the newest time moves forward, and only when the
        /// trace is later.
        /// </summary>
        public void AttachView(ITraceEventArgs trace, bool activeTraceUpdateLiveRightView = true)
        {
            var host = this.DetachConfig(trace.CollectorID, trace.HostID);
            if (host == null)
            {
                return;
            }

            ProcessTrace timegraph;
            if (!this._timeGraphVmMappedByHost.TryGetValue(host, out timegraph))
            {
                return;
            }

            if (activeTraceUpdateLiveRightView && this._pageInfo.queuing.IsLiveScrolling)
            {
                // A hop number still at 0 takes the trace's value before the point is added.
                if (timegraph.HopNumber == 0)
                {
                    timegraph.HopNumber = trace.HopNumber;
                }

                var updated = timegraph.AddToolbox(Utils.EmulatorProviderSelectionType.IncreaseConnection(trace.TraceDate,
                    timegraph.TicksPerPoint - trace.TraceInterval.Ticks));

                // A newer trace moves both the newest time and the right edge and then reports the
                // graph's window through ShowIcon. An older or equal trace that changed the graph
                // only triggers DetachTreeNode.
                if (trace.TraceDate > timegraph.MostRecentTime)
                {
                    timegraph.HopNumber = trace.HopNumber;
                    timegraph.MostRecentTime = trace.TraceDate;
                    timegraph.ViewRightTime = timegraph.MostRecentTime;
                    ShowIcon?.Invoke(timegraph.ViewLeftTime, timegraph.ViewRightTime);
                }
                else
                {
                    if (updated)
                    {
                        //refesh the time distance
                        timegraph.DetachTreeNode();
                    }
                    
                }
            }
            else if (timegraph.MostRecentTime < trace.TraceDate)
            {
                timegraph.MostRecentTime = trace.TraceDate;
            }
        }

    }
}
