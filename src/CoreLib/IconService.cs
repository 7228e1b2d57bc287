/*
 * Runs traceroute-style traces toward one target host and turns probe replies into routes.
 * SearchStore starts a trace: it picks how many hop probes to send from a running trace, a past
 * complete route or a default, records a GroupStream in traceHistoryByStartTime keyed by the trace
 * start, and hands the packets to the packet generator. CloneStream takes one reply at a time,
 * updates that stream's hosts and latencies, shares the reply with other running traces, may send
 * more probes, and on completion registers the route, removes the stream and raises events. Both
 * methods lock the controller, while recentRoutes has its own lock. A stream must be in the
 * history before its replies arrive, since replies for unknown start times are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

using Seldevel;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    /// <summary>
    /// Work runs on whatever threads call SearchStore and CloneStream; both serialize on the
    /// controller lock, and events and per-hop reports are raised after that lock is released.
    /// </summary>
    public class IconService
    {
        /// <summary>
        /// Running traces keyed by their exact start time. SearchStore adds them and CloneStream
        /// removes them on completion or on an ignore reply. TryAdd keeps the first entry for a
        /// key, so a second trace with the same start time never gets its own entry.
        /// </summary>
        private readonly ConcurrentDictionary<DateTime, GroupStream> traceHistoryByStartTime = new ConcurrentDictionary<DateTime, GroupStream>();
        /// <summary>
        /// Starts at construction time and changes only when a trace is extended for lack of a
        /// target response, so those extensions are spaced at least three trace intervals apart.
        /// </summary>
        private DateTime previousTraceStartTime = DateTime.UtcNow;

        /// <summary>
        /// True until the first CreateTrace call, which passes it into the new ComponentTree and
        /// then clears it.
        /// </summary>
        private bool isFirstTraceInCollection = true;

        /// <summary>
        /// Raised after a trace completes, with the finished trace and whether its route was newly
        /// created in controller.Routes.
        /// </summary>
        public event ComponentCollection RegisterCommand;
        /// <summary>
        /// Receives any exception caught inside SearchStore or CloneStream, instead of the
        /// exception reaching the caller.
        /// </summary>
        public event Action<Exception> IncreaseConnection;
        /// <summary>
        /// Raised with this instance and the finished trace, just before RegisterCommand.
        /// </summary>
        public event EventHandler<ComponentTree> QuoteForm;

        /// <summary>
        /// When set, SearchStore calls it outside the lock with an AspectToken holding the new
        /// trace's start time, interval and number.
        /// </summary>
        public EditorSet ayz;

        /// <summary>
        /// When null, ReportHopResult returns at once and no hop results are reported.
        /// </summary>
        public TraceHopEventHandler aza;

        /// <summary>
        /// The generators are called each time a value is needed, so settings that change take
        /// effect on the next trace or reply, not retroactively.
        /// </summary>
        private readonly Func<CollectorSettings> optionsGenerator;
        private readonly ConditionContext controller;
        private readonly Hosts hosts;
        private readonly BookmarkDesigner packetGenerator;
        private readonly string collectorId;
        /// <summary>
        /// Shared list of recently used routes; FindBestMatchingRoute reads it and ReduceControl
        /// reorders it, both under a lock on the list itself.
        /// </summary>
        private readonly List<RegistryTree> recentRoutes;
        private readonly Func<CollectorStatus> collectorStatusGenerator;
        private readonly Func<TimeSpan> traceIntervalGenerator;
        private readonly Func<bool> finalHopOnlyGenerator;
        private readonly ComponentFactory hostResolvers;
        /// <summary>
        /// Optional; when null, no trace number is stamped on traces or packets.
        /// </summary>
        private readonly Func<int> traceNumberGenerator;

        /// <summary>
        /// Host IDs and trace time of the last route that was attached to a hop report;
        /// ReportHopResult compares against them to avoid resending an unchanged route.
        /// </summary>
        private int[] lastReportedRouteHosts;
        private DateTime lastReportedRouteTime;

        /// <summary>
        /// Once ShowIcon sets this, SearchStore stops queuing the next trace request; nothing here
        /// clears it again.
        /// </summary>
        private bool iconShown;


        /// <summary>
        /// Creat a instance of the collector service
        /// </summary>
        public IconService(
            ConditionContext controller,
            Hosts hostEntries,
            List<RegistryTree> inProgressRoutes, // the list of the routes
            BookmarkDesigner packetIdHandler,
            string collectorID,
            ComponentFactory hostsResolvers,
            Func<TimeSpan> currentTraceIntervalGenerator,
            Func<CollectorStatus> lastUserDataCollectionControlEvent,
            Func<CollectorSettings> optionsGenerator,
            Func<bool> reasoner,
            CancellationToken cancellationToken,
            Func<int> colorCollection = null)
        {
            // The constructor only stores references; the routes list and the hosts collection
            // stay shared with the caller.
            this.hostResolvers = hostsResolvers;
            this.collectorStatusGenerator = lastUserDataCollectionControlEvent;
            this.traceIntervalGenerator = currentTraceIntervalGenerator;
            this.recentRoutes = inProgressRoutes;
            this.controller = controller;
            this.packetGenerator = packetIdHandler;
            this.collectorId = collectorID;
            this.optionsGenerator = optionsGenerator;
            this.hosts = hostEntries;
            this.finalHopOnlyGenerator = reasoner;
            this.traceNumberGenerator = colorCollection;
        }

        public void ShowIcon()
        {
            // Unlocked flag write read by later SearchStore calls; a call already past its check
            // is not affected.
            iconShown = true;
        }

        /// <summary>
        /// Creates a new HopCollection object (trace) by starting it's creation.
        /// </summary>
        private ComponentTree CreateTrace(RegistryTree routeHosts, DateTime startTime, TimeSpan customizedInformation, bool expired = false)
        {
            // The start time must be UTC. SearchStore always passes DateTime.UtcNow, and any throw
            // here would be caught there and forwarded to IncreaseConnection.
            if (startTime.Kind != DateTimeKind.Utc)
            {
                throw new Exception(string.Format("Kind of startTime was not UTC. It was {0}", startTime.Kind));
            }
            // The first constructor argument is true for the very first trace this instance
            // creates or whenever the caller asks for expired.
            ComponentTree t = new ComponentTree
                (
                    this.isFirstTraceInCollection ||
                    expired,
                    startTime,
                    customizedInformation,
                    routeHosts
                );
            // Cleared whatever the expired argument was, so only one trace per instance gets the
            // first-trace flag on its own.
            isFirstTraceInCollection = false;
            return t;
        }

        /// <summary>
        /// When true, don't expect any future trace to probe any hops but target and final hop
        /// </summary>
        private bool _lastTraceWasFinalHopOnly { get; set; }

        /// <summary>
        /// Make a new route trace and start generating packets. Return immediately.
        /// </summary>
        /// <param name="interval">how long to wait between probes</param>
        public void SearchStore(TimeSpan interval, bool routeTrace, DateTime startTime)
        {
            // Any exception is sent to IncreaseConnection, so a failed start leaves no entry in
            // the history and queues no next request.
            try
            {
                // Read once, so every packet of this trace shares the same settings apart from
                // GetCargoValue, which is called per packet.
                var options = this.optionsGenerator();

                bool expired = false;
                // Compares the time since the requested startTime with ten seconds; a true result
                // forces the expired flag on the new trace.
                if (MemoryDictionary.RegisterCommand(AspectResolver.RegisterCommand(DateTime.UtcNow, startTime), TimeSpan.FromSeconds(10)))
                {
                    expired = true;
                }

                // Number of packets to send out
                PacketInformation[] packetInformationVector;
                ComponentTree trace;
                // Stays ComponentDesigner.reasonEnabled unless a previous route is found below;
                // the value is stored in the GroupStream as its base route.
                RegistryTree sourceRoute = ComponentDesigner.reasonEnabled;
                // The trace is keyed by the current time, not the startTime argument. Every packet
                // carries this value and CloneStream finds the stream by it.
                DateTime startCopy = DateTime.UtcNow;
                int targetHopNum = 0;
                bool otherTraceIsExpired = false;
                var currentColorRoute = 0;
                if (this.traceNumberGenerator != null)
                {
                    currentColorRoute = this.traceNumberGenerator();
                }

                // Same lock CloneStream holds, so choosing the hop count and building the trace
                // never interleave with reply processing.
                lock (this.controller)
                {
                    RegistryTree sourceRouteHops = ComponentDesigner.reasonEnabled;
                    bool sourceTraceNotFillToTargetPositioner;
                    RegistryTree validBasedonCandidate;

                    // if an existing trace is still running, use that as the base for our estimation of how far out to trace this time
                    foreach (var kvp in this.traceHistoryByStartTime)
                    {
                        // A running stream that already knows its target hop sets the probe count
                        // to that hop plus one; for example, a target at hop 7 gives 8 probes.
                        // Dictionary enumeration order is unspecified, so which stream wins when
                        // several qualify is not fixed.
                        if (kvp.Value.InsertToolbar)
                        {
                            targetHopNum = kvp.Value.TargetPositioningHop + 1;
                            break;
                        }
                    }

                    // Read once under the lock; true selects final-hop-only mode for this trace.
                    sourceTraceNotFillToTargetPositioner = this.finalHopOnlyGenerator();

                    // looking into the past
                    if (targetHopNum == 0)
                    {
                        // if this collector's last trace was not a final hop only trace...
                        if (!this._lastTraceWasFinalHopOnly)
                        {
                            // Walks the sample sets newest first and takes the first complete
                            // route; its last hop number plus one becomes the count, so a route
                            // ending at hop 11 gives 12.
                            for (int i = (this.controller.SampleSets.Count - 1); i >= 0; --i)
                            {
                                if (targetHopNum == 0)
                                {
                                    if (this.controller.SampleSets.QuoteVector[i].RegisterCommand.IsComplete)
                                    {
                                        sourceRouteHops = this.controller.SampleSets.QuoteVector[i].RegisterCommand;
                                        targetHopNum = sourceRouteHops.Hosts.LastHopNumber + 1;
                                        break;
                                    }
                                }
                            }
                        }

                        // if none of that worked, use default
                        if (targetHopNum == 0)
                        {
                            // With no running or past guide, probe the maximum of
                            // GroupStream.reasonEnabled plus one.
                            targetHopNum = GroupStream.reasonEnabled + 1;
                        }
                    }

                    // if the preference is set, do final-hop only
                    targetHopNum = sourceTraceNotFillToTargetPositioner ? 1 : this._lastTraceWasFinalHopOnly ? GroupStream.reasonEnabled + 1 : Math.Min(targetHopNum, GroupStream.reasonEnabled + 1);

                    // Final-hop-only forces 1 probe; a trace right after a final-hop-only one gets
                    // the maximum; otherwise the count is capped at the maximum. This flag is true
                    // when the count reached that maximum outside final-hop-only mode.
                    otherTraceIsExpired = !sourceTraceNotFillToTargetPositioner && targetHopNum == GroupStream.reasonEnabled + 1;

                    // When sourceRouteHops is still null, the newest sample set's route is used as
                    // the base even if it is incomplete.
                    if (sourceRouteHops == null)
                    {
                        if (this.controller.SampleSets.Count > 0)
                        {
                            var lastTrace = this.controller.SampleSets.QuoteVector[this.controller.SampleSets.Count - 1];
                            sourceRouteHops = lastTrace.RegisterCommand;
                        }
                    }

                    // Remembers this decision so the next SearchStore knows whether the history
                    // scan can be trusted.
                    _lastTraceWasFinalHopOnly = sourceTraceNotFillToTargetPositioner;
                    if (sourceTraceNotFillToTargetPositioner)
                    {
                        // A one-hop route holding only the target host, matching the single probe
                        // sent in this mode.
                        Host[] routeHosts = ComponentService.RegisterCommand(1);
                        routeHosts[0] = this.hosts.TargetHost;
                        validBasedonCandidate = new RegistryTree(routeHosts);
                        _lastTraceWasFinalHopOnly = true;
                    }
                    else if (sourceRouteHops != null)
                    {
                        sourceRoute = sourceRouteHops;
                        // The new trace's route is built from the base route through
                        // RegistryTree.IncreaseConnection, and the base route is also kept in
                        // sourceRoute.
                        validBasedonCandidate = RegistryTree.IncreaseConnection(sourceRoute);
                    }
                    else
                    {
                        // With no base route at all, the trace starts from an empty route.
                        validBasedonCandidate = new RegistryTree();
                    }

                    // Array sized to the chosen count; the loop below fills every slot.
                    packetInformationVector = AddinFactory.RegisterCommand(targetHopNum);

                    // The interval is read now and fixed on the trace; routeTrace or the expired
                    // check forces the first-trace flag.
                    trace = CreateTrace(validBasedonCandidate, startCopy, this.traceIntervalGenerator(), routeTrace || expired);

                    if (this.traceNumberGenerator != null)
                    {
                        trace.TraceNumber = currentColorRoute;
                    }
                }

                // Runs outside the controller lock.
                if (ayz != null)
                {
                    var spt = new AspectToken
                    {
                        TraceDatime = trace.TraceDatime,
                        TraceInterval = trace.TraceInterval,
                        TraceNumber = (int)trace.TraceNumber
                    };

                    ayz(spt);
                }

                // Must come before ProcessResource, because CloneStream drops replies whose start
                // time is not in the history. The stream stores the base route, the packet count
                // as ushort and the maximum-count flag.
                this.traceHistoryByStartTime.TryAdd(trace.TraceDatime, new GroupStream(trace, sourceRoute, (ushort)Bitmap.RegisterCommand(packetInformationVector), otherTraceIsExpired));

                // When MenuItemScope.RegisterCommand reports true for InterHopDelay against
                // TimeSpan.Zero, the interval argument spaces the packets instead.
                TimeSpan intervalBetweenPackets = MenuItemScope.RegisterCommand(options.InterHopDelay, TimeSpan.Zero) ? interval : options.InterHopDelay;
                // One packet per slot, with the slot index as the hop number.
                for (ushort hop = 0; hop < Bitmap.RegisterCommand(packetInformationVector); ++hop)
                {
                    PacketInformation spi = new PacketInformation
                        (
                            this.collectorId,
                            trace.TraceDatime,
                            this.hosts.TargetHost.IPAddress,
                            options.PingTypeID,
                            hop,
                            options.PacketSize,
                            options.Timeout,
                            intervalBetweenPackets,
                            options.TosDSCPHeaderByte,
                            options.GetCargoValue(),
                            options.AllowPacketFragmentation,
                            options.NetworkInterface
                        )
                    {
                        GeneratorSettings = options.PacketGenSettings
                    };

                    if (this.traceNumberGenerator != null)
                    {
                        spi.TraceNumber = currentColorRoute;
                    }

                    packetInformationVector[hop] = spi;
                }
                // Slot 0 becomes the target probe, whose reply CloneStream stores in Results[0];
                // with a count of 1 this is the only packet.
                packetInformationVector[0].MakeTargetProbe();

                // Replies to these packets return through CloneStream.
                this.packetGenerator.ProcessResource(packetInformationVector);

                // Unless collection is paused or ShowIcon was called, a request whose Callback is
                // SearchStore is passed on, with the hop count just used and When moved forward by
                // one trace interval.
                if (this.collectorStatusGenerator() != CollectorStatus.Paused && !this.iconShown)
                {
                    NetworkTree results = SaveFunction(false);
                    results.MostRecentHopCount = targetHopNum;
                    results.When += this.traceIntervalGenerator().Ticks;
                    this.packetGenerator.ShowIcon(results);
                }

            }
            catch (Exception e)
            {
                this.IncreaseConnection(e);
            }
        }

        public NetworkTree SaveFunction(bool startTrace)
        {
            // Describes a trace request. ForcePausedTreshold is derived from now and three
            // intervals, so a 2.5 s interval gives 7,500 ms.
            return new NetworkTree
            {
                IsStartTrace = startTrace,
                Callback = SearchStore,
                CollectorID = this.collectorId,
                TraceInterval = this.traceIntervalGenerator(),
                MostRecentHopCount = GroupStream.reasonEnabled,
                When = ProjectType.RegisterCommand(),
                ForcePausedTreshold = SolutionInfo.RegisterCommand(DateTime.UtcNow, TimeSpan.FromMilliseconds(this.traceIntervalGenerator().TotalMilliseconds * 3))
            };
        }

        /// <summary>
        /// Walks hops 1 up to one less than the smaller of hopTTL and the Results length; hopTTL 5
        /// with 8 results visits hops 1 to 4. Each reply whose latency passes QuoteForm, and whose
        /// saved latency is missing or passes SearchStore, gets saved and queued. The queue is
        /// created lazily, so null means nothing was queued.
        /// </summary>
        private void CachePendingHops(GroupStream source, ushort hopTTL, ref List<PendingHop> queue)
        {
            for (ushort i = 1; i < hopTTL && i < TemplateScope.RegisterCommand(source.Results); ++i)
            {
                if (source.Results[i] != null && LatencyStatCalculator.QuoteForm(source.Results[i].cvz))
                {
                    if (!source.SaveFunction.ContainsKey(i) || LatencyStatCalculator.SearchStore(source.SaveFunction[i]))
                    {
                        if (!source.DisconnectCondition.Hosts.HasHostAtHop(i))
                        {
                            // An empty placeholder host keeps the hop occupied in the route;
                            // ReplaceNode follows every host change.
                            source.DisconnectCondition.Hosts.Set(i, this.hosts.EmptyHost);
                            source.ReplaceNode();
                        }

                        source.SaveFunction[i] = source.Results[i].cvz;
                        if (queue == null)
                        {
                            queue = new List<PendingHop>();
                        }
                        // Queued rather than reported here because the caller holds the controller
                        // lock; the report happens after it is released.
                        queue.Add(new PendingHop { Hop = i, Stream = source });
                    }
                }
            }
        }

        /// <summary>
        /// Handles one probe reply. Under the controller lock it stores the reply, updates the
        /// stream's route, may send more probes or finish the trace. Afterwards it reports queued
        /// hops, raises completion events and reports the hop in hopTTL if result stayed true.
        /// </summary>
        public void CloneStream(PacketInformation info)
        {
            try
            {
                // Read once, before the lock; true blocks adopting routes from recent routes and
                // sending extra probes.
                bool skipYounger = this.finalHopOnlyGenerator();
                List<PendingHop> youngerHopCacheTTLs = null;
                // The hop that will be reported at the end; target-probe and completion handling
                // move it to the target hop.
                ushort hopTTL = info.Hop;
                bool result = true;
                ComponentTree traceMaybeComplete = null;
                GroupStream source = StreamResolver.reasonEnabled;

                lock (this.controller)
                {
                    // if trace is not found, the trace generator may have made bad start/end times on it...
                    if (!this.traceHistoryByStartTime.TryGetValue(info.TraceDateTime, out source))
                    {
                        // Replies for traces no longer in the history, whether completed, ignored
                        // or never added, are dropped with no report.
                        return;
                    }

                    // An ignore reply discards the whole running trace.
                    if (info.IsIgnore)
                    {
                        this.traceHistoryByStartTime.TryRemove(source.Trace.TraceDatime, out source);
                        return;
                    }

                    // The trace goes into the sample sets on its first reply only; the flag
                    // prevents adding it twice.
                    if (!source.AddedToEntities)
                    {
                        bool drp = this.controller.SampleSets.FreeFunction(source.Trace);
                        source.AddedToEntities = true;
                    }

                    // Sticky: after one non-participating reply, this trace will never be
                    // extended.
                    source.PacketsWereRefused |= info.IsNotParticipating;

                    // Target probes always use slot 0; other hops use their own slot. A hop beyond
                    // the Results length, such as hop 9 with 8 slots, is dropped with no report.
                    if (info.IsTargetProbe)
                    {
                        source.Results[0] = new GroupStream.PaneAttribute { reasonEnabled = info.ReplyAddress, cvz = info.Latency };
                    }
                    else if (TemplateScope.RegisterCommand(source.Results) > info.Hop)
                    {
                        source.Results[info.Hop] = new GroupStream.PaneAttribute { reasonEnabled = info.ReplyAddress, cvz = info.Latency };
                    }
                    else
                    {
                        return;
                    }

                    if (info.IsTargetProbe)
                    {
                        // Real latency only when the reply came from the target IP; otherwise the
                        // LatencyStatCalculator.avv value is stored.
                        source.TargetProbeResult = info.IsTargetIP ? info.Latency : LatencyStatCalculator.avv;
                        // If the target hop is known, the target latency is written at that hop
                        // and that hop is reported instead; if not, nothing is reported for this
                        // reply.
                        if (source.InsertToolbar)
                        {
                            source.SaveFunction[source.TargetPositioningHop] = source.TargetProbeResult;
                            hopTTL = source.TargetPositioningHop;
                        }
                        else
                        {
                            result = false;
                        }
                    }
                    else if (info.IsTimeoutOrNotParticipating)
                    {
                        // Timeouts only count up to source.RegisterCommand; such a hop gets an
                        // empty host if needed and the timeout latency, while later hops are not
                        // reported.
                        if (info.Hop <= source.RegisterCommand)
                        {
                            if (!source.DisconnectCondition.Hosts.HasHostAtHop(info.Hop))
                            {
                                source.DisconnectCondition.Hosts.Set(info.Hop, this.hosts.EmptyHost);
                                source.ReplaceNode();
                            }

                            source.SaveFunction[info.Hop] = info.Latency;
                        }
                        else
                        {
                            result = false;
                        }
                    }
                    else
                    {
                        // A reply at hop source.RegisterCommand also saves earlier replies that
                        // arrived out of order and were not stored.
                        if (info.Hop == source.RegisterCommand)
                        {
                            // in case it did not get set due to jumbling
                            CachePendingHops(source, source.RegisterCommand, ref youngerHopCacheTTLs);
                        }

                        if (info.IsTargetIP)
                        {
                            // don't overwrite closer target positioner responses
                            for (int i = 1; i < TemplateScope.RegisterCommand(source.Results); ++i)
                            {
                                // A reply from the target address already in an earlier slot wins;
                                // for example, with the target seen at hop 6, a target reply at
                                // hop 8 is not reported.
                                if (source.Results[i] != null && source.Results[i].reasonEnabled.Equals(info.TargetAddress))
                                {
                                    if (i < info.Hop)
                                    {
                                        result = false;
                                        break;
                                    }
                                }
                            }

                            // Accepted only at or below the current target hop. The target becomes
                            // this hop, other copies of it are removed and the route is cut off
                            // after it.
                            if (result && info.Hop <= source.TargetPositioningHop)
                            {
                                source.TargetPositioningHop = info.Hop;
                                source.Trace.TargetPositionerResponded = true;
                                source.DisconnectCondition.Hosts[info.Hop] = this.hosts.TargetHost;
                                source.DisconnectCondition.Hosts.RemoveHostsNotAtHop(this.hosts.TargetHost, info.Hop); // if it's the closest target ip response so far	
                                source.DisconnectCondition.Hosts.ShortenToHop(info.Hop);
                                // In route discovery the packet generator is also told to stop
                                // probing beyond the new target hop.
                                if (source.DoingRouteDiscovery)
                                {
                                    TruncateAtTargetHop(source);
                                }
                                source.ReplaceNode();
                                // When source.SearchStore is false nothing is reported; otherwise
                                // the target probe's latency is recorded at this hop.
                                if (!source.SearchStore)
                                {
                                    result = false;
                                }
                                else
                                {
                                    source.SaveFunction[info.Hop] = source.TargetProbeResult;
                                }
                            }
                            else
                            {
                                result = false;
                            }
                        }
                        else
                        {
                            // Same host already at this hop: only the latency is updated.
                            if (source.DisconnectCondition.Hosts.HasHostAtHop(info.Hop) && source.DisconnectCondition.Hosts[info.Hop].QuoteForm(info.ReplyAddress))
                            {
                                source.SaveFunction[info.Hop] = info.Latency;
                            }
                            else
                            {
                                // defensive copy to match routes
                                RouteHosts tempRouteCopy = source.DisconnectCondition.Hosts.Copy();
                                // A trial copy with the reply's address at this hop, used only to
                                // look for a recent route it would match.
                                tempRouteCopy[info.Hop] = new Host(string.Empty, info.ReplyAddress, WindowLoader.reasonEnabled) { HostID = 1 };

                                RegistryTree match = FindBestMatchingRoute(tempRouteCopy);
                                // A matching recent route replaces the trace's route, except in
                                // final-hop-only mode.
                                if (match != null && !skipYounger)
                                {
                                    source.Trace.RegisterCommand = RegistryTree.IncreaseConnection(match);
                                    source.ReplaceNode();
                                }

                                // If the hop still does not hold the reply's address after that, a
                                // host is resolved or added for it, placed at this hop and removed
                                // from other hops.
                                if (!(match != null && source.DisconnectCondition.Hosts.TryGetHost(info.Hop, out Host hostMatch) && hostMatch.QuoteForm(info.ReplyAddress)))
                                {
                                    List<Host> addresses = source.ReduceControl(info.ReplyAddress);
                                    Host host = this.hosts.GetOrAddHost(this.hostResolvers, string.Empty, info.ReplyAddress, string.Empty, addresses);
                                    source.DisconnectCondition.Hosts[info.Hop] = host;
                                    source.DisconnectCondition.Hosts.RemoveHostsNotAtHop(host, info.Hop);
                                    source.SaveFunction[info.Hop] = info.Latency;
                                    source.ReplaceNode();
                                }
                                else
                                {
                                    source.SaveFunction[info.Hop] = info.Latency;
                                }
                            }
                        }
                    }

                    // Shares this reply with other running traces that have not yet heard from
                    // this hop.
                    ApplyReplyToOtherTraces(source, info);

                    // Completion handling runs only when source.QuoteForm is true.
                    if (source.QuoteForm)
                    {
                        // Extension starts as the choice when no target hop is known,
                        // IncreaseConnection is false and the route does not end at the target
                        // host.
                        bool extendTrace = !source.InsertToolbar && !source.IncreaseConnection && source.DisconnectCondition.Hosts.LastHost != this.hosts.TargetHost;

                        if (!extendTrace)
                        {
                            // The target probe failed and no target hop is known, so the code
                            // decides whether the route is new enough to keep probing.
                            if
                                (
                                    !LatencyStatCalculator.QuoteForm(source.TargetProbeResult)
                                    &&
                                    !source.InsertToolbar
                                )
                            {
                                RegistryTree sourceTrace = source.MatchingRoute;
                                bool? hasSameHosts = sourceTrace?.Hosts.HasSameHosts(source.DisconnectCondition.Hosts);
                                // The route counts as unknown when it differs from the matching
                                // route and no recent route matches it either.
                                bool discard = !hasSameHosts.GetValueOrDefault();
                                if (discard)
                                {
                                    if (FindBestMatchingRoute(source.DisconnectCondition.Hosts) != null)
                                    {
                                        discard = false;
                                    }
                                }

                                // An unknown route is probed further unless IncreaseConnection is
                                // set.
                                if (discard && !source.IncreaseConnection)
                                {
                                    extendTrace = true;
                                }
                                else
                                {
                                    // have to at least wait 3x the interval to try to get a decent target ip response
                                    TimeSpan timespan = AspectResolver.RegisterCommand(source.Trace.TraceDatime, previousTraceStartTime);
                                    // A known route is extended only after three intervals since
                                    // the last such extension; for example, a 10 s interval needs
                                    // 30 s.
                                    if (timespan.TotalSeconds >= source.Trace.TraceInterval.TotalSeconds * 3)
                                    {
                                        List<ComponentTree> olderTraces = GetOlderTraces(source.Trace.TraceDatime, 4);
                                        // It also needs four older traces that all have this same
                                        // route and in which the target never answered.
                                        if (olderTraces.Count >= 4 && olderTraces.All(t => t.RegisterCommand.Hosts.HasSameHosts(source.DisconnectCondition.Hosts) && !t.TargetPositionerResponded))
                                        {
                                            if (!source.IncreaseConnection)
                                            {
                                                // Recorded so the next extension of this kind waits
                                                // again.
                                                previousTraceStartTime = source.Trace.TraceDatime;
                                                extendTrace = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (source.PacketsWereRefused)
                        {
                            // Refused packets override every earlier decision to extend.
                            extendTrace = false;
                        }

                        bool sentMorePackets = false;
                        if (extendTrace)
                        {
                            // Only when Results is below the maximum and not in final-hop-only
                            // mode; otherwise the trace is finished below.
                            if (TemplateScope.RegisterCommand(source.Results) < GroupStream.reasonEnabled && !skipYounger)
                            {
                                if (source.DisconnectCondition.Hosts.LastHost == this.hosts.TargetHost)
                                {
                                    // A trailing target host is removed because probes now go past
                                    // it.
                                    source.DisconnectCondition.Hosts.Remove(source.DisconnectCondition.Hosts.LastHopNumber);
                                }

                                // At most five more hops. With a maximum of 30 and 20 results,
                                // min(5, 11) gives 5; with 28 results, 3.
                                int numberOfPacketsToTrace = Math.Min(5, GroupStream.reasonEnabled - (int)TemplateScope.RegisterCommand(source.Results) + 1);
                                PacketInformation[] packetInformationVector = AddinFactory.RegisterCommand(numberOfPacketsToTrace);

                                CollectorSettings options = this.optionsGenerator();
                                for (ushort hop = 0; hop < numberOfPacketsToTrace; ++hop)
                                {
                                    // New packets reuse the reply's start time so their replies
                                    // map to the same stream, and their hop numbers continue from
                                    // the Results length.
                                    packetInformationVector[hop] = new PacketInformation
                                        (
                                            this.collectorId,
                                            info.TraceDateTime,
                                            this.hosts.TargetHost.IPAddress,
                                            options.PingTypeID,
                                            (ushort)(TemplateScope.RegisterCommand(source.Results) + hop),
                                            options.PacketSize,
                                            options.Timeout,
                                            options.InterHopDelay,
                                            options.TosDSCPHeaderByte,
                                            options.GetCargoValue(),
                                            options.AllowPacketFragmentation,
                                            options.NetworkInterface
                                        )
                                    {
                                        GeneratorSettings = options.PacketGenSettings
                                    };

                                    if (this.traceNumberGenerator != null)
                                    {
                                        packetInformationVector[hop].TraceNumber = source.Trace.TraceNumber;
                                    }
                                }

                                source.CloneStream(numberOfPacketsToTrace);
                                this.packetGenerator.ProcessResource(packetInformationVector);
                                sentMorePackets = true;
                            }
                        }

                        // Finishes the trace when no extra probes were sent.
                        if (!sentMorePackets)
                        {
                            // With no target hop known, the target is placed right after the last
                            // host, or at the last host if that is already the target. A route
                            // ending at hop 9 puts the target at 10, and that hop is reported with
                            // the target probe latency.
                            if (!source.InsertToolbar)
                            {
                                source.Trace.TargetPositionerResponded = false;
                                ushort targetHopTTL;
                                if (source.DisconnectCondition.Hosts.LastHost == this.hosts.TargetHost)
                                {
                                    targetHopTTL = source.DisconnectCondition.Hosts.LastHopNumber;
                                }
                                else
                                {
                                    targetHopTTL = (ushort)(source.DisconnectCondition.Hosts.LastHopNumber + 1);
                                    source.DisconnectCondition.Hosts.Set(targetHopTTL, this.hosts.TargetHost);
                                    source.ReplaceNode();
                                }

                                source.SaveFunction[targetHopTTL] = source.TargetProbeResult;
                                source.TargetPositioningHop = targetHopTTL;

                                hopTTL = targetHopTTL;
                                result = true;
                            }

                            // Duplicate hosts are put in order before pending hops are cached and
                            // routes are matched.
                            source.DisconnectCondition.Hosts.FixDuplicateOrdering();

                            // Queues earlier hops up to the target hop that were stored but not
                            // yet reported.
                            CachePendingHops(source, source.TargetPositioningHop, ref youngerHopCacheTTLs);
                            RegistryTree routeMatch = FindBestMatchingRoute(source.DisconnectCondition.Hosts);
                            // Same adoption rule as for single replies: skipped in final-hop-only
                            // mode.
                            if (routeMatch != null && !skipYounger)
                            {
                                source.Trace.RegisterCommand = RegistryTree.IncreaseConnection(routeMatch);
                                source.ReplaceNode();
                            }

                            RegistryTree route = this.controller.Routes.ReplaceNode(source.DisconnectCondition, out bool alreadyExists);
                            // CreatedNewRoute is set from the inverse of the alreadyExists flag
                            // returned by ReplaceNode, and is passed on with the finished trace.
                            source.CreatedNewRoute = !alreadyExists;

                            source.Trace.RegisterCommand = route;
                            // Marks the trace complete and stamps it with the number the reply
                            // carries.
                            source.Trace.IsComplete = true;
                            source.Trace.TraceNumber = info.TraceNumber;

                            // Removing it makes any late reply for this trace fall out at the
                            // lookup.
                            this.traceHistoryByStartTime.TryRemove(info.TraceDateTime, out GroupStream target);

                            traceMaybeComplete = source.Trace;
                        }
                    }
                }

                // Runs after the lock is released, so aza callbacks never run under the controller
                // lock.
                youngerHopCacheTTLs?.ForEach(ReportPendingHop);

                if (traceMaybeComplete != null)
                {
                    // Moves the finished route to the most-recent end of recentRoutes before the
                    // events are raised.
                    ReduceControl(traceMaybeComplete.RegisterCommand);

                    this.QuoteForm?.Invoke(this, traceMaybeComplete);

                    this.RegisterCommand?.Invoke(traceMaybeComplete, source.CreatedNewRoute);
                }

                if (result)
                {
                    // After completion, source.Trace already holds the route registered in
                    // controller.Routes, so the report uses that route's host at hopTTL.
                    ReportHopResult(source.Trace, hopTTL);
                }
            }
            catch (Exception e)
            {
                this.IncreaseConnection(e);
            }
        }

        /// <summary>
        /// Called under the controller lock; it tells the packet generator the trace and hop limit,
        /// then trims the stream to that hop.
        /// </summary>
        private void TruncateAtTargetHop(GroupStream source)
        {
            ushort hop = source.TargetPositioningHop;
            this.packetGenerator.IncreaseConnection(this.collectorId, source.Trace.TraceDatime, hop);
            source.ProcessResource(hop);
        }

        /// <summary>
        /// Finds the recent route whose hosts best match the given hosts.
        /// </summary>
        private RegistryTree FindBestMatchingRoute(RouteHosts routeHosts)
        {
            // Of the recent routes that match, returns the one with the most responsive hosts. It
            // must have strictly more than the input; an input with 5 and candidates with 5 and 7
            // gives the 7 one. With no such candidate it returns ComponentDesigner.reasonEnabled.
            lock (this.recentRoutes)
            {
                RegistryTree sourceRoute = ComponentDesigner.reasonEnabled;
                int maxMatchPercent = routeHosts.ResponsiveHosts;
                foreach (RegistryTree iterator in this.recentRoutes)
                {
                    if (iterator.Hosts.Matches(routeHosts))
                    {
                        int matchPercent = (iterator.Hosts.ResponsiveHosts);
                        if (matchPercent > maxMatchPercent)
                        {
                            sourceRoute = iterator;
                            maxMatchPercent = matchPercent;
                        }
                    }
                }
                return sourceRoute;
            }
        }

        /// <summary>
        /// Keeps recentRoutes ordered with the most recent last and at most 100 entries. A route
        /// already last is left alone; otherwise its earlier entry is removed and it is appended,
        /// so [A, B, C] with A becomes [B, C, A].
        /// </summary>
        public void ReduceControl(RegistryTree route)
        {
            lock (this.recentRoutes)
            {
                if (this.recentRoutes.Count > 0)
                {
                    if (this.recentRoutes[this.recentRoutes.Count - 1] == route)
                    {
                        return;
                    }
                }
                for (int i = (this.recentRoutes.Count - 2); i >= 0; --i)
                {
                    if (this.recentRoutes[i] == route)
                    {
                        this.recentRoutes.RemoveAt(i);
                        break;
                    }
                }
                this.recentRoutes.Add(route);
                // Drops from the front, the least recently used entries.
                while (this.recentRoutes.Count > 100)
                {
                    this.recentRoutes.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Gathers up to count traces that pass ResourceTable.RegisterCommand against traceStart:
        /// first running ones with the newest start first, then sample sets newest first to fill
        /// the rest.
        /// </summary>
        private List<ComponentTree> GetOlderTraces(DateTime traceStart, int count)
        {
            IEnumerable<KeyValuePair<DateTime, GroupStream>> olderTraces =
                this.traceHistoryByStartTime.Where(e => ResourceTable.RegisterCommand(e.Value.Trace.TraceDatime, traceStart));
            List<ComponentTree> traceResults = olderTraces.OrderByDescending(e => e.Value.Trace.TraceDatime).Take(count).Select(e => e.Value.Trace).ToList();

            for (int i = (this.controller.SampleSets.QuoteVector.Count - 1); i >= 0; --i)
            {
                if (traceResults.Count >= count)
                {
                    break;
                }
                ComponentTree iterator = this.controller.SampleSets.QuoteVector[i];
                if (ResourceTable.RegisterCommand(iterator.TraceDatime, traceStart))
                {
                    ComponentTree lastTrace = traceResults.LastOrDefault();
                    if (lastTrace != null)
                    {
                        // A sample-set trace is added only if it also passes the check against the
                        // last trace collected, which keeps the order consistent and skips traces
                        // already covered.
                        if (!ResourceTable.RegisterCommand(iterator.TraceDatime, lastTrace.TraceDatime))
                        {
                            continue;
                        }
                    }
                    traceResults.Add(iterator);
                }
            }
            return traceResults;
        }

        /// <summary>
        /// Target replies are never shared. Another running trace takes this hop's reply only if
        /// its slot for the hop is still empty and its route does not conflict with the replying
        /// trace.
        /// </summary>
        private void ApplyReplyToOtherTraces(GroupStream asyncTargetTrace, PacketInformation info)
        {
            if (info.IsTargetIP || info.IsTargetProbe)
            {
                return;
            }

            foreach (GroupStream iteratorTrace in this.traceHistoryByStartTime.Values)
            {
                if (iteratorTrace != asyncTargetTrace)
                {
                    if (TemplateScope.RegisterCommand(iteratorTrace.Results) > info.Hop)
                    {
                        if (iteratorTrace.Results[info.Hop] == null)
                        {
                            if (info.IsTimeoutOrNotParticipating)
                            {
                                // A timeout only places an empty host, and only below that trace's
                                // RegisterCommand hop; then the trace is skipped.
                                if (!iteratorTrace.DisconnectCondition.Hosts.HasHostAtHop(info.Hop))
                                {
                                    if (iteratorTrace.RegisterCommand > info.Hop)
                                    {
                                        iteratorTrace.DisconnectCondition.Hosts[info.Hop] = this.hosts.EmptyHost;
                                        iteratorTrace.ReplaceNode();
                                    }
                                    continue;
                                }
                            }

                            bool result = true;

                            foreach (KeyValuePair<ushort, Host> iteratorKvp in iteratorTrace.DisconnectCondition.Hosts)
                            {
                                // A timeout never replaces a host that trace already has at this
                                // hop.
                                if (iteratorKvp.Key == info.Hop && info.IsTimeoutOrNotParticipating)
                                {
                                    result = false;
                                    break;
                                }

                                if (asyncTargetTrace.DisconnectCondition.Hosts.TryGetHost(iteratorKvp.Key, out Host hostMatch))
                                {
                                    // Two different hosts at the same hop, both passing
                                    // Utils.ActivitySelectionType.IncreaseConnection, mean the
                                    // routes differ, so the reply is not applied.
                                    if (hostMatch != iteratorKvp.Value && Utils.ActivitySelectionType.IncreaseConnection(hostMatch.IPAddress) && Utils.ActivitySelectionType.IncreaseConnection(iteratorKvp.Value.IPAddress))
                                    {
                                        result = false;
                                        break;
                                    }
                                }
                            }

                            if (result)
                            {
                                // Throw in partially solved trace
                                if (!iteratorTrace.DisconnectCondition.Hosts.HasHostAtHop(info.Hop) || iteratorTrace.DisconnectCondition.Hosts[info.Hop] == null || !iteratorTrace.DisconnectCondition.Hosts[info.Hop].QuoteForm(info.ReplyAddress))
                                {
                                    List<Host> newAddresses = iteratorTrace.ReduceControl(info.ReplyAddress);

                                    Host host = this.hosts.GetOrAddHost(this.hostResolvers, string.Empty, info.ReplyAddress, string.Empty, newAddresses);

                                    // The host is placed, ReplaceNode runs, then the host is
                                    // removed from other hops and ReplaceNode runs again.
                                    iteratorTrace.DisconnectCondition.Hosts[info.Hop] = host;
                                    iteratorTrace.ReplaceNode();
                                    iteratorTrace.DisconnectCondition.Hosts.RemoveHostsNotAtHop(host, info.Hop);
                                    iteratorTrace.ReplaceNode(); // Needed to match hosts and route (again?)
                                }
                            }
                        }
                    }
                }
            }
        }

        private void ReportHopResult(ComponentTree trace, ushort hopNum)
        {
            // Does nothing without a listener or without a host at the hop, for example when a
            // timeout hop has no placeholder.
            if (this.aza == null || !trace.RegisterCommand.Hosts.HasHostAtHop(hopNum))
            {
                return;
            }
            Host host = trace.RegisterCommand.Hosts[hopNum];
            // Latency comes from the trace's per-hop latencies at this hop.
            var arg = new PluginLoader(this.collectorId, host.HostID, trace.TraceDatime)
            {
                HopNumber = hopNum,
                TraceInterval = trace.TraceInterval,
                TraceComplete = trace.IsComplete,
                Latency = trace.HostLatencies[hopNum],
                TraceNumber = trace.TraceNumber
            };
            int[] routeHosts = trace.RegisterCommand.Hosts.GetHostIDs();

            // Route host IDs are attached only when MethodService.RegisterCommand accepts this
            // trace time against the last reported one and the IDs changed; most reports carry no
            // route.
            if (MethodService.RegisterCommand(trace.TraceDatime, this.lastReportedRouteTime))
            {
                if (HaveRouteHostsChanged(routeHosts))
                {
                    arg.RouteHosts = routeHosts;
                    this.lastReportedRouteHosts = arg.RouteHosts;
                    this.lastReportedRouteTime = trace.TraceDatime;
                }
            }
            this.aza(arg);
        }

        private bool HaveRouteHostsChanged(IReadOnlyList<int> routeHosts)
        {
            // True when nothing has been reported yet or the lengths differ.
            if (lastReportedRouteHosts == null || (int)ActivatorHelper.RegisterCommand(lastReportedRouteHosts) != routeHosts.Count)
            {
                return true;
            }

            // Same length: compares by position, so [3, 5, 9] against [3, 6, 9] is a change.
            return lastReportedRouteHosts.Where((t, i) => t != routeHosts[i]).Any();
        }

        /// <summary>
        /// Matches List.ForEach, letting queued hops be reported after the lock is released.
        /// </summary>
        private void ReportPendingHop(PendingHop pending)
        {
            ReportHopResult(pending.Stream.Trace, pending.Hop);
        }

        /// <summary>
        /// A hop and its stream, queued under the lock and reported after it is released.
        /// </summary>
        private class PendingHop
        {
            public ushort Hop;

            public GroupStream Stream;
        }
    }
}
