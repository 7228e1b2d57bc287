/*
 * Keeps a time-window view of one host's trace data from a collector: a right edge and period, a
 * plot point count, and a cache of data buckets kept in a sorted list keyed by ticks. AllocateForm
 * wires the collector, host and settings and has to run before anything else. A change to the view
 * raises InsertToolbar, whose handler sets updateSignal; this wakes the background loop started by
 * ClosePciture. That loop snapshots the view under the cache lock, fetches buckets from the
 * collector and merges them into the cache. ProcessAspect turns the cache into per-slot points and
 * a rounded maximum latency, which feeds MaxLatency and the scale from JoinOutline. Dispose
 * unhooks the handlers and stops the loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Utils;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;
using Seldevel.Utils;

namespace CoreLib
{
    public partial class ProcessTrace : IDisposable
    {
        private int hopNumber = 0;
        public int HopNumber
        {
            get { return this.hopNumber; }
            // Only a real change does anything: it raises CloneStream with the value narrowed to
            // ushort, then ReplaceNode with the host.
            set
            {
                if (value != this.hopNumber)
                {
                    this.hopNumber = value;

                    this.CloneStream?.Invoke(this, (ushort)this.HopNumber);

                    this.ReplaceNode?.Invoke(this.HopNumber, this.Host);
                }
            }
        }

        /// <summary>
        /// Last PreferredName seen by SearchProcess. Because it starts empty, the first call with a
        /// non-empty host name raises ReplaceNode.
        /// </summary>
        private string preferredName = string.Empty;
        /// <summary>
        /// Runs from FreeFunction when the collector reports a host name change; it notifies
        /// listeners only when the preferred name actually differs.
        /// </summary>
        public void SearchProcess()
        {
            if (this.Host.PreferredName != this.preferredName)
            {
                this.preferredName = this.Host.PreferredName;

                this.ReplaceNode?.Invoke(this.HopNumber, this.Host);
            }
        }
        /// <summary>
        /// Width of the visible window. Changing it raises InsertToolbar, and through ListRegistry
        /// that wakes the background refresh.
        /// </summary>
        private System.TimeSpan viewPeriod;
        public TimeSpan ViewPeriod
        {
            get
            {
                return this.viewPeriod;
            }
            set
            {
                if (value != this.viewPeriod)
                {
                    this.viewPeriod = value;

                    this.InsertToolbar?.Invoke(this, this.ViewRightTime, this.ViewPeriod);
                }
            }
        }

        private System.DateTime viewRightTime;
        public DateTime ViewRightTime
        {
            get
            {
                // A zero-tick field counts as unset, so until a right edge is stored the view
                // follows the live clock and every derived value (ViewLeftTime, slot times) moves
                // with UtcNow.
                if (this.viewRightTime.Ticks > 0)
                    return this.viewRightTime;
                return DateTime.UtcNow;
            }
            set
            {
                if (value != this.viewRightTime)
                {
                    this.viewRightTime = value;
                    // The handler receives the raw field just stored, not the getter's clock
                    // substitute.
                    this.InsertToolbar?.Invoke(this, this.viewRightTime, this.viewPeriod);
                }
            }
        }

        public string GraphTimeLabel
        {
            get
            {
                // If either graph bound still holds a MinValue/MaxValue sentinel, only the period
                // text is shown. Otherwise the local-time range is added; clock times are included
                // when the span is an hour or less, and the second ShowIcon argument is true for
                // times within the last day.
                if (this.GraphTemporals.TimeGraphLeftTime == DateTime.MinValue ||
                    this.GraphTemporals.TimeGraphLeftTime == DateTime.MaxValue ||
                    this.GraphTemporals.TimeGraphRightTime == DateTime.MinValue ||
                    this.GraphTemporals.TimeGraphRightTime == DateTime.MaxValue)
                {
                    return this.ViewPeriod.ToDisplayString();
                }
                else
                {
                    var leftTime = this.GraphTemporals.TimeGraphLeftTime.ToLocalTime();
                    var rightTime = this.GraphTemporals.TimeGraphRightTime.ToLocalTime();
                    var showTime = rightTime - leftTime <= TimeSpan.FromHours(1);
                    var leftText = ConditionStack.ToolbarManager.RegisterCommand(ConditionStack.ShowIcon(leftTime, (DateTime.Now - leftTime) < TimeSpan.FromDays(1), showTime));
                    var rightText = ConditionStack.ToolbarManager.RegisterCommand(ConditionStack.ShowIcon(rightTime, (DateTime.Now - rightTime) < TimeSpan.FromDays(1), showTime));
                    return this.ViewPeriod.ToDisplayString() + " / " + leftText + "–" + rightText;
                }
            }
        }

        /// <summary>
        /// Clamps a proposed right edge. For example, with a 10 min period and OldestPossibleTime
        /// 12:00, the left limit is 11:58; a request of 12:05 implies a left edge of 11:55, so the
        /// right edge becomes 11:58 + 10 min = 12:08. It is then capped at MostRecentTime unless
        /// that is still MinValue.
        /// </summary>
        public DateTime SelectEmulator(System.DateTime rightTime)
        {
            // Check View Pan
            var newRightTime = rightTime - this.ViewPeriod;
            // The pan may go 20% of a period past the oldest data; the float product is truncated
            // to whole ticks.
            long viewOffsetTicks = (long)(this.ViewPeriod.Ticks * 0.2f);
            var leftLimitTime = this.OldestPossibleTime.AddTicks(-viewOffsetTicks);

            if (newRightTime < leftLimitTime)
            {
                rightTime = leftLimitTime + this.ViewPeriod;
            }

            if (rightTime > this.MostRecentTime)
            {
                if (this.MostRecentTime != DateTime.MinValue)
                {
                    rightTime = this.MostRecentTime;
                }
            }


            return rightTime;

        }

        public void JoinCondition()
        {
            // Leaving the mode set by RegisterRegistry: switch to dataMap and turn live scrolling
            // back on before jumping to the newest data.
            if (this.GraphTemporals.InteractionMode == StreamSettings.NetworkLayout.categoryEnabled)
            {
                this.GraphTemporals.InteractionMode = StreamSettings.NetworkLayout.dataMap;
                this.GraphTemporals.IsLiveScrolling = true;
            }

            this.DetachForm();
        }
        public void DetachForm()
        {
            // Setting the right edge raises InsertToolbar only if it changed. If MostRecentTime is
            // MinValue its ticks are zero, so the getter then reports UtcNow and that is what
            // DisconnectCondition receives.
            this.ViewRightTime = this.MostRecentTime;
            this.DisconnectCondition?.Invoke(this.ViewRightTime);
        }

        public void CloseOutline()
        {
            // Re-raises InsertToolbar without changing the view, which forces a refresh pass;
            // TestXmlFile uses it after comments change.
            this.InsertToolbar?.Invoke(this, this.viewRightTime, this.viewPeriod);
        }

        public DateTime ViewLeftTime
        {
            get
            {
                // Derived from the right edge minus the period, so it follows the clock whenever
                // the right edge is unset.
                return this.ViewRightTime == DateTime.MinValue ? DateTime.MinValue : this.ViewRightTime - this.ViewPeriod;
            }
        }
        DateTime mostRecentTime;
        DateTime oldestPossibleTime;
        /// <summary>
        /// Plain setter: changing the oldest bound raises nothing and does not trigger a refresh by
        /// itself.
        /// </summary>
        public DateTime OldestPossibleTime { get { return this.oldestPossibleTime; } set { this.oldestPossibleTime = value; } }
        public DateTime MostRecentTime
        {
            get
            {
                return this.mostRecentTime;
            }
            set
            {
                // Only a change raises SaveFunction. AllocateForm writes the field directly, so
                // setup raises nothing.
                if (value != this.mostRecentTime)
                {
                    this.mostRecentTime = value;
                    this.SaveFunction?.Invoke(value);
                }
            }
        }
        /// <summary>
        /// -1 means not yet known. The setter ignores non-positive values, so once set the count
        /// stays positive; DisableFunction does nothing while it is at or below zero.
        /// </summary>
        int plotPointCount = -1;

        public int PlotPointCount
        {
            get
            {
                return this.plotPointCount;
            }
            set
            {
                if (value > 0 && this.plotPointCount != value)
                {
                    this.plotPointCount = value;
                    this.InsertToolbar?.Invoke(this, this.ViewRightTime, this.ViewPeriod);
                }
            }
        }

        public double ResolveSolution(System.DateTime time)
        {
            if (this.ViewRightTime == this.ViewLeftTime)
                return 0;

            // Maps a time to a fractional slot position. For a 12:00–12:10 view with 600 points,
            // 12:05 gives 0.5 × 600 = 300. A zero-width window returns 0 rather than dividing by
            // zero.
            return ((time - this.ViewLeftTime).TotalSeconds / (this.ViewRightTime - this.ViewLeftTime).TotalSeconds) * this.PlotPointCount;
        }

        /// <summary>
        /// Integer division drops any remainder: a 10 min period (6,000,000,000 ticks) over 600
        /// points gives 10,000,000 ticks, or one second per point.
        /// </summary>
        public long TicksPerPoint { get { return this.ViewPeriod.Ticks / this.PlotPointCount; } }

        public delegate float MenuItemOptions(ProcessTrace tgViewModel);
        /// <summary>
        /// Optional override for the latency ceiling; DetachConfig uses its result when it is set
        /// and falls back to MaxLatency otherwise.
        /// </summary>
        public MenuItemOptions nw;
        public MenuItemOptions MaxLatencyGetter { get { return nw; } set { nw = value; } }
        public float DetachConfig()
        {
            // The null-conditional Invoke yields a float?, so ?? supplies MaxLatency when no
            // override is attached.
            return this.nw?.Invoke(this) ?? this.MaxLatency;
        }

        ConditionStack tickMarks;
        public ConditionStack TickMarks
        {
            get
            {
                return this.tickMarks;
            }
            private set
            {
                this.tickMarks = value;
            }
        }


        FormDesigner invokeOnMainThread;
        public FormDesigner InvokeOnMainThread
        {
            get
            {
                return this.invokeOnMainThread;
            }
            set
            {
                this.invokeOnMainThread = value;
            }
        }

        /// <summary>
        /// Raised with any unexpected exception that ends the background loop in ReplaceAssistant.
        /// </summary>
        public event TextFileSerializer RegisterCommand;

        public delegate void ServerSerializer(float maxLatency);
        public event ServerSerializer SearchStore;


        public void DisposeWindow()
        {
            // Pushes the current ceiling to SearchStore subscribers; the MaxLatency setter calls
            // it after each accepted change.
            this.SearchStore?.Invoke(this.maxLatency);
        }
        /// <summary>
        /// Starts at -1 after AllocateForm, so the first non-zero maximum computed by ProcessAspect
        /// always replaces it.
        /// </summary>
        private float maxLatency;
        public float MaxLatency
        {
            get
            {
                return this.maxLatency;
            }
            set
            {
                if (this.maxLatency != value)
                {
                    // A zero value is ignored, so a view whose latencies are all zero keeps the
                    // previous scale.
                    if (value != 0)
                    {
                        this.maxLatency = value;
                        this.DisposeWindow();
                    }
                }
            }
        }


        public delegate void ActivatorManager(int hopNumber, IHost host);
        public event ActivatorManager ReplaceNode;


        /// <summary>
        /// Raised by every view-affecting setter and by CloseOutline. The instance subscribes
        /// ListRegistry to it so that each raise schedules a refresh.
        /// </summary>
        public delegate void MemoryScope(ProcessTrace sender, DateTime ViewRightTime, TimeSpan ViewPeriod);
        public event MemoryScope InsertToolbar;

        #region Events

        public delegate void AspectConverter(bool isLoading);
        /// <summary>
        /// Raised with true before ShowToolbox fetches and with false after the cache is updated,
        /// provided the collector is not closed by then.
        /// </summary>
        public event AspectConverter IncreaseConnection;

        public event Action QuoteForm;

        public delegate void ImageInfo(int hostID);
        /// <summary>
        /// Raised with the host ID once new buckets are in the cache.
        /// </summary>
        public event ImageInfo ShowIcon;

        public delegate void PageConverter(DateTime mostRecentTime);
        public event PageConverter SaveFunction;

        public delegate void DockingPaneContext(DateTime mostRecentTime);
        public event DockingPaneContext DisconnectCondition;

        public event System.EventHandler<ushort> CloneStream;

        public event Action ProcessResource;

        public event Action<ProcessTrace> ReduceControl;

        public event Action<ProcessTrace> CloseNode;

        #endregion


        private Seldevel.Controller.ICollector collector;
        public Seldevel.Controller.ICollector Collector
        {
            get
            {
                return this.collector;
            }
            set
            {
                // A new collector marks the comment list dirty, so the next comment query reloads
                // from it.
                this.collector = value;
                this.commentsDirty = true;
            }
        }
        StreamSettings graphTemporals;
        /// <summary>
        /// Shared settings object: AllocateForm reads the initial view and trace bounds from it,
        /// and JoinCondition and RegisterRegistry change its interaction mode.
        /// </summary>
        public StreamSettings GraphTemporals
        {
            get
            {
                return this.graphTemporals;
            }
            private set
            {
                this.graphTemporals = value;
            }
        }

        IHost host;
        public IHost Host
        {
            get
            {
                return this.host;
            }
            private set
            {
                this.host = value;
            }
        }

        string key;
        /// <summary>
        /// Set in AllocateForm from RebuildBuilder as "collectorId_hostId".
        /// </summary>
        public string Key
        {
            get
            {
                return this.key;
            }
            private set
            {
                this.key = value;
            }
        }

        LicenseStatusMode effectiveMode;
        public LicenseStatusMode EffectiveMode
        {
            get
            {
                return this.effectiveMode;
            }
            private set
            {
                this.effectiveMode = value;
            }
        }

        public bool IsTracing
        {
            get
            {
                // True only while the collector reports Running; it needs Collector to have been
                // set by AllocateForm.
                return this.Collector.GetStatus() == CollectorStatus.Running;
            }
        }

        public string MostUsefulName
        {
            get
            {
                if (this.Host != null && this.Host.PreferredName != null && this.Host.HostName != "0.0.0.0")
                {
                    return this.Host.PreferredName;
                }
                else if (this.Host == null || ActivitySelectionType.RegisterCommand(this.Host.IPAddress))
                {
                    return "home";
                }
                else
                {
                    return ActivitySelectionType.SearchStore(this.Host.IPAddress);
                }
            }
        }

        Func<bool> isJitterEnabled;
        /// <summary>
        /// Supplied by the owner; JitterEnabled reports false while it is null.
        /// </summary>
        public Func<bool> IsJitterEnabled
        {
            get
            {
                return this.isJitterEnabled;
            }
            set
            {
                this.isJitterEnabled = value;
            }
        }
        Func<bool> isRouteGraphEnabled;
        /// <summary>
        /// Supplied by the owner; RouteGraphEnabled reports false while it is null.
        /// </summary>
        public Func<bool> IsRouteGraphEnabled
        {
            get
            {
                return this.isRouteGraphEnabled;
            }
            set
            {
                this.isRouteGraphEnabled = value;
            }
        }

        public bool JitterEnabled
        {
            get
            {
                return this.IsJitterEnabled?.Invoke() ?? false;
            }
        }
        public bool RouteGraphEnabled
        {
            get
            {
                return this.IsRouteGraphEnabled?.Invoke() ?? false;
            }
        }

        /// <summary>
        /// Bucket cache. Its reasonEnabled sorted list is also the lock object for every read or
        /// write of the cache in this class.
        /// </summary>
        BitmapStack bitmapStack = new BitmapStack();
        /// <summary>
        /// Comment list pulled from the collector on demand; commentsDirty says it must be reloaded
        /// before the next use.
        /// </summary>
        IList<IComment> comments = new List<IComment>();
        bool commentsDirty = true;

        /// <summary>
        /// Snapshot of the last view that was actually fetched; DisableFunction compares new
        /// snapshots against it to skip redundant fetches.
        /// </summary>
        BookmarkQueue lastJob = new BookmarkQueue();
        /// <summary>
        /// Starts signalled, so the loop's first WaitOne returns at once and an initial load
        /// happens as soon as the loop starts.
        /// </summary>
        AutoResetEvent updateSignal = new AutoResetEvent(true);
        /// <summary>
        /// Cancelled by Dispose; the loop checks it each time it wakes.
        /// </summary>
        CancellationTokenSource cancellation = new CancellationTokenSource();

        public void AllocateForm(Seldevel.Controller.ICollector collector, IHost host, SelectionManager selectionManager, StreamSettings graphTemporals, LicenseStatusMode effectiveMode)
        {
            // The collector must be assigned first because the host event source is taken from it.
            // host must not be null.
            this.Collector = collector;
            this.hostEvents = this.Collector.GetHostEvents(host.HostID);
            this.hostEvents.HostNameChanged += new HostNameChangedEventHandler(this.FreeFunction);
            this.Collector.CommentsChanged += new CommentsChangedEventHandler(this.TestXmlFile);
            this.EffectiveMode = effectiveMode;
            this.TickMarks = new ConditionStack(this, selectionManager);
            this.GraphTemporals = graphTemporals;
            // View fields are written directly, so no InsertToolbar raise happens during setup;
            // ListRegistry is subscribed last.
            this.viewRightTime = this.GraphTemporals.TimeGraphRightTime;
            this.viewPeriod = this.GraphTemporals.TimeGraphPeriod;
            this.Key = ProcessTrace.RebuildBuilder(collector.CollectorID, host.HostID);
            this.Host = host;
            this.maxLatency = -1f;
            // The trace bounds fall back to the view's right edge (through its getter, so possibly
            // UtcNow) when the settings hold MinValue.
            this.oldestPossibleTime = this.GraphTemporals.OldestTrace != DateTime.MinValue ? this.GraphTemporals.OldestTrace : this.ViewRightTime;
            this.mostRecentTime = this.GraphTemporals.MostRecentTrace != DateTime.MinValue ? this.GraphTemporals.MostRecentTrace : this.ViewRightTime;
            this.InsertToolbar += new MemoryScope(this.ListRegistry);
        }

        private void ListRegistry(ProcessTrace sender, DateTime rightTime, TimeSpan period)
        {
            // Arguments are ignored: any view change just wakes the refresh loop.
            this.DetachTreeNode();
        }

        private void FreeFunction(Seldevel.Model.IHostNameResolutionArgs args)
        {
            // Name changes for hosts the collector does not return are ignored.
            if (this.Collector.GetHost(args.HostID) != null)
            {
                this.SearchProcess();
            }
        }

        public static string RebuildBuilder(string collectorId, int hostId)
        {
            // For example ("C1", 7) gives "C1_7".
            return string.Format("{0}_{1}", collectorId, hostId);
        }

        IHostEvents hostEvents;

        public void ClosePciture()
        {
            // The isStarted flag keeps repeated calls from starting a second loop. LongRunning
            // asks the scheduler for a dedicated thread for the blocking loop; the task itself is
            // not kept.
            if (!this.isStarted)
            {
                this.isStarted = true;
                var task = Task.Factory.StartNew(this.ReplaceAssistant, TaskCreationOptions.LongRunning);
            }
        }
        void TestXmlFile(ICommentChangeArgs args)
        {
            // A comment change forces a reload on the next query and a redraw pass through
            // InsertToolbar.
            this.commentsDirty = true;
            this.CloseOutline();
        }
        public void AttachView()
        {
            this.ReduceControl?.Invoke(this);
        }

        public void LoadEmulator()
        {
            this.ProcessResource?.Invoke();
        }

        public void DetachTreeNode()
        {
            // An AutoResetEvent: several Sets before the loop wakes collapse into one wake, so a
            // burst of view changes produces a single refresh pass.
            this.updateSignal.Set();
        }
        /// <summary>
        /// Under the cache lock, records the current view as a BookmarkQueue and asks the cache for
        /// a FocusRange built from the same values.
        /// </summary>
        Tuple<FocusRange, BookmarkQueue> PublishImage()
        {
            SortedList<long, IDataPointBucket> bitmapData = this.bitmapStack.reasonEnabled;
            bool lockTaken = false;
            try
            {
                // The lockTaken form ensures Exit in the finally block runs only if the lock was
                // actually acquired.
                Monitor.Enter(bitmapData, ref lockTaken);

                BookmarkQueue savedJob = new BookmarkQueue
                {
                    OldestContained = this.bitmapStack.OldestContained,
                    NewestContained = this.bitmapStack.NewestContained,
                    ViewLeftTicks = this.ViewLeftTime.Ticks,
                    ViewRightTicks = this.ViewRightTime.Ticks,
                    TicksPerPoint = this.TicksPerPoint,
                    OldestPossibleTicks = this.OldestPossibleTime.Ticks,
                    MostRecentTicks = this.MostRecentTime.Ticks,
                    PlotPointCount = this.PlotPointCount,
                    ViewPeriod = this.ViewPeriod,
                    JitterEnabled = this.JitterEnabled,
                    RouteGraphEnabled = this.RouteGraphEnabled
                };

                return Tuple.Create(this.bitmapStack.IncreaseConnection(
                    ViewPeriod,
                    PlotPointCount,
                    JitterEnabled,
                    RouteGraphEnabled,
                    ViewLeftTime,
                    ViewRightTime,
                    OldestPossibleTime,
                    MostRecentTime,
                    TicksPerPoint),
                    savedJob
                    );
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(bitmapData);
                }
            }
        }

        private Tuple<FocusRange, BookmarkQueue> QuoteVector()
        {
            // Runs the snapshot through DetachActivator with a 6 second limit; DisableFunction
            // catches the TimeoutException that arrives from this call.
            return this.DetachActivator<Tuple<FocusRange, BookmarkQueue>>(PublishImage, TimeSpan.FromSeconds(6));
        }

        /// <summary>
        /// Called by the loop with force false. With force true, a timed-out snapshot still leads
        /// to a full reload.
        /// </summary>
        public void DisableFunction(bool force)
        {
            if (this.PlotPointCount <= 0)
                return;

            Tuple<FocusRange, BookmarkQueue> newData = null;
            try
            {
                newData = QuoteVector();
            }
            catch (System.TimeoutException)
            {
                if (!force)
                {
                    return;
                }
            }
            if (newData != null)
            {
                var bitmapData = newData.Item1;
                var savedJob = newData.Item2;

                // No fetch happens when the cache's range reports IncreaseConnection true, when
                // the range is empty or inverted, or when the snapshot matches lastJob on every
                // compared field.
                if (bitmapData.IncreaseConnection() ||
                    bitmapData.Start >= bitmapData.End ||
                    !this.lastJob.RegisterCommand(savedJob))
                    return;

                this.ShowToolbox(bitmapData, savedJob);

                // Remember the fetched view so the next identical request is skipped.
                this.lastJob = savedJob;
            }
            else if (newData == null && force)
            {
                // Forced path after a timeout: clear the cache and take a fresh snapshot. Monitor
                // locks are re-entrant, so PublishImage re-entering this lock is fine.
                lock (this.bitmapStack.reasonEnabled)
                {
                    this.bitmapStack.RegisterCommand();
                    newData = PublishImage();
                }

                this.ShowToolbox(newData.Item1, newData.Item2);

                this.lastJob = newData.Item2;
            }
        }
        void ReplaceAssistant()
        {
            // Runs once on the loop thread before waiting starts.
            DialogTreeSelectionType.RegisterCommand("ProcessList");

            try
            {
                while (true)
                {
                    // Blocks until DetachTreeNode or Dispose signals. Cancellation and a closed
                    // collector are checked only after waking, so Dispose has to Set the event to
                    // end the loop.
                    var bSaved = this.updateSignal.WaitOne();

                    if (cancellation.IsCancellationRequested)
                    {
                        break;
                    }
                    if (this.Collector.GetStatus() == Seldevel.Controller.CollectorStatus.Closed)
                    {
                        break;
                    }

                    // Not forced: if the snapshot times out, this pass is simply skipped.
                    this.DisableFunction(false);
                }
            }
            catch (TemplateHelper)
            {
            }
            catch (System.OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (this.RegisterCommand != null)
                    this.RegisterCommand.Invoke(ex);
            }
        }

        private void ShowToolbox(FocusRange bitmapData, BookmarkQueue job)
        {
            this.IncreaseConnection?.Invoke(true);

            // Cache hits are judged against the view widened by five periods on each side; a 10
            // min period allows 50 min either way.
            DateTime start = new DateTime(bitmapData.Start, DateTimeKind.Utc);
            DateTime end = new DateTime(bitmapData.End, DateTimeKind.Utc);
            var leftSafetyMargin = job.ViewPeriod.Ticks * 5;
            var rightSafetyMargin = job.ViewPeriod.Ticks * 5;
            long leftLimitTicks = job.ViewLeftTicks - leftSafetyMargin;
            long rightLimitTicks = job.ViewRightTicks + rightSafetyMargin;

            if (this.Collector.GetStatus() == CollectorStatus.Closed)
                return;

            var hitCache = false;

            // Cache miss: fetch the view widened by a fifth of its span, rounded down to whole
            // points. For a 10 min view at 1 s per point, dif is 2 min, so 12:00–12:10 becomes a
            // fetch of 11:58–12:12.
            if (start.Ticks < leftLimitTicks || end.Ticks > rightLimitTicks)
            {
                // Cache Miss!  Populate the cache with more than will be asked for, including the safety zones.
                hitCache = true;
                var dif = (job.ViewRightTicks - job.ViewLeftTicks) / 5;
                dif -= dif % job.TicksPerPoint;

                start = new DateTime(job.ViewLeftTicks - dif);
                end = new DateTime(job.ViewRightTicks + dif);

                // Reset the recorded extent so it is recomputed from the rebuilt cache below.
                job.NewestContained = long.MinValue;
                job.OldestContained = long.MinValue;
            }

            // The fetch runs before the cache lock is taken, so readers are not blocked during the
            // collector call.
            using (var results = this.Collector.GetDataPointBuckets(this.Host.HostID, start, end, job.TicksPerPoint, job.JitterEnabled))
            {
                lock (this.bitmapStack.reasonEnabled)
                {
                    // A miss, or a change in point count, period or jitter, clears the whole
                    // cache, because the stored keys depend on the point width and the fetch end.
                    if (hitCache ||
                        this.bitmapStack.PlotPointCount != job.PlotPointCount ||
                        this.bitmapStack.ViewPeriod != job.ViewPeriod ||
                        this.bitmapStack.JitterEnabled != job.JitterEnabled)
                    {
                        // Cache Miss
                        this.bitmapStack.RegisterCommand();
                    }
                    else
                    {
                        // Shift left
                        var find = EditorAttribute.QuoteForm(this.bitmapStack.reasonEnabled.Where(k => k.Key <= leftLimitTicks), k => k.Key);

                        while (this.bitmapStack.reasonEnabled.Count > 0 && this.bitmapStack.reasonEnabled.Keys[0] < leftLimitTicks)
                        {
                            if (this.bitmapStack.reasonEnabled.Keys[0] != find.Key)
                                this.bitmapStack.reasonEnabled.RemoveAt(0);
                            else
                                break;
                        }

                        // Clear data on the right hand side
                        while (this.bitmapStack.reasonEnabled.Count > 0 && this.bitmapStack.reasonEnabled.Keys[this.bitmapStack.reasonEnabled.Count - 1] > rightLimitTicks)
                        {
                            this.bitmapStack.reasonEnabled.RemoveAt(this.bitmapStack.reasonEnabled.Count - 1);
                        }
                    }
                    if (results != null)
                    {
                        // Each bucket is keyed by counting UnitNumber points back from the fetch
                        // end: with end 12:12 and 1 s per point, unit 5 lands at 12:11:55. The
                        // indexer overwrites existing keys, so refetched buckets replace old ones.
                        foreach (var rslt in results.Points)
                        {
                            DateTime itemDate;
                            long ticksFromEnd = job.TicksPerPoint * rslt.UnitNumber;
                            itemDate = end - TimeSpan.FromTicks(ticksFromEnd);
                            this.bitmapStack.reasonEnabled[itemDate.Ticks] = rslt;
                        }
                    }

                    // Record the cache's real extent (MinValue when empty), then store the
                    // settings used so the next pass can tell whether they changed.
                    job.OldestContained = this.bitmapStack.reasonEnabled.Count == 0 ? long.MinValue : this.bitmapStack.reasonEnabled.Keys[0];
                    job.NewestContained = this.bitmapStack.reasonEnabled.Count == 0 ? long.MinValue : this.bitmapStack.reasonEnabled.Keys[this.bitmapStack.reasonEnabled.Count - 1];

                    this.bitmapStack.RouteChangesEnabled = job.RouteGraphEnabled;
                    this.bitmapStack.JitterEnabled = job.JitterEnabled;
                    this.bitmapStack.PlotPointCount = job.PlotPointCount;
                    this.bitmapStack.ViewPeriod = job.ViewPeriod;
                }

                // The completion events are skipped if the collector closed during the fetch.
                if (Collector.GetStatus() != CollectorStatus.Closed)
                {
                    this.IncreaseConnection?.Invoke(false);
                    ShowIcon?.Invoke(Host.HostID);
                }
            }
        }

        /// <summary>
        /// Builds PlotPointCount + 2 slots from the cache, from right to left, reusing the bitmaps
        /// array. It also derives a rounded latency ceiling and applies it to MaxLatency. The
        /// returned array is the shared field, so the next call resets the same instances.
        /// </summary>
        public MenuType[] ProcessAspect()
        {
            var maxLatency = 0f;

            lock (bitmapStack.reasonEnabled)
            {
                if (
                     ViewRightTime == DateTime.MinValue ||
                     bitmapStack.reasonEnabled.Count == 0
                   )
                {
                    return new MenuType[0];
                }

                var nHops = PlotPointCount + 2;

                if (bitmaps == null || bitmaps.Length != nHops)
                {
                    bitmaps = new MenuType[nHops];
                }

                for (var i = 0; i < bitmaps.Length; i++)
                {
                    var bitmap = bitmaps[i];

                    if (bitmap == null)
                    {
                        bitmap = new MenuType();
                        bitmaps[i] = bitmap;
                    }
                    else
                    {
                        // Reused slots are reset in place rather than replaced.
                        bitmap.RegisterCommand();
                    }
                }

                var ticksPerPoint = this.TicksPerPoint;

                if (bitmapStack.reasonEnabled.Keys.Count == 0)
                {
                    return bitmaps;
                }

                var currentMinimumTime = PublishReference(nHops - 1, ticksPerPoint);

                // A negative result is the complement of the insertion index, as with
                // List.BinarySearch; past-the-end is pulled back to the last entry.
                var i1 = DiskFactory.IncreaseConnection(bitmapStack.reasonEnabled.Keys, currentMinimumTime);
                if (i1 < 0)
                {
                    // not found exact match.  Use nearest index
                    i1 = ~i1;
                    if (i1 == bitmapStack.reasonEnabled.Keys.Count) i1 -= 1;
                }
                currentMinimumTime = bitmapStack.reasonEnabled.Keys[i1];

                var data = bitmapStack.reasonEnabled.Values[i1];

                var previousMask = -1;

                // PublishReference gives each slot's start ticks. The cursor moves left to the
                // earliest cached key that is still at or after that start.
                for (var j = nHops - 1; j >= 0; j--)
                {
                    var d = bitmaps[j];

                    var minimumTime = PublishReference(j, ticksPerPoint);

                    while (i1 > 0 && bitmapStack.reasonEnabled.Keys[i1 - 1] >= minimumTime)
                    {
                        i1--;
                        data = bitmapStack.reasonEnabled.Values[i1];
                        currentMinimumTime = bitmapStack.reasonEnabled.Keys[i1];
                    }

                    // Slots with no bucket at or after their start stay unfilled.
                    if (currentMinimumTime >= minimumTime)
                    {
                        // previousMask holds the index of a start-trace bucket used for the slot
                        // to the right. When this slot switches to another bucket, that neighbour
                        // is flagged HasNotParticipating.
                        if (previousMask > -1 && previousMask != i1 && j < nHops - 1)
                        {
                            bitmaps[j + 1].HasNotParticipating = true;
                            previousMask = -1;
                        }
                        // A bucket whose key minus its Period reaches back to the slot start
                        // covers the slot, so its aggregated values are copied.
                        if (minimumTime >= currentMinimumTime - data.Period)
                        {
                            d.RouteBitMask = data.RouteBitMask;
                            d.RouteLength = data.RouteLength;
                            d.RouteHostLatencies = data.RouteHostLatencies;
                            d.RouteHostSentCount = data.RouteHostSentCount;
                            d.RouteHostLostCount = data.RouteHostLostCount;
                            d.AverageLatency = data.AverageLatency;
                            d.Jitter = data.Jitter;
                            d.LatencyCount = data.LatencyCount;
                            d.LostPacketCount = data.LostPacketCount;
                            d.HasNotParticipating = data.HasNotParticipating;
                            previousMask = data.IsStartTrace ? i1 : -1;
                        }
                        else
                        {
                            // The bucket starts after this slot and nothing older is cached. The
                            // slot is flagged with a placeholder latency and skips the min/max and
                            // ceiling updates.
                            if (i1 == 0)
                            {
                                d.HasNotParticipating = true;

                                d.AverageLatency = LatencyStatCalculator.previousAddress;
                                d.BucketNumber = j;
                                d.reasonEnabled = true;
                                continue;
                            }
                            else if (data.IsStartTrace)
                            {
                                // The slot stays flagged but carries no values.
                                d.HasNotParticipating = true;
                                // not a plotted point, just block line
                            }
                            else
                            {
                                d.RouteBitMask = data.RouteBitMask;
                                d.RouteLength = data.RouteLength;
                                d.RouteHostLatencies = data.RouteHostLatencies;
                                d.RouteHostSentCount = data.RouteHostSentCount;
                                d.RouteHostLostCount = data.RouteHostLostCount;
                                // Otherwise only the bucket's first sample is used: one latency,
                                // counted as lost when LatencyStatCalculator.IncreaseConnection
                                // accepts it.
                                d.AverageLatency = data.FirstLatency;
                                d.Jitter = data.Jitter;
                                d.LatencyCount = 1;
                                d.LostPacketCount = (short)(LatencyStatCalculator.IncreaseConnection(data.FirstLatency) ? 1 : 0);
                                d.HasNotParticipating = data.FirstIsNotParticipating;
                            }
                            previousMask = -1;
                        }

                        d.LatencyMinimum = data.LatencyMinimum;
                        d.LatencyMaximum = data.LatencyMaximum;

                        d.BucketNumber = j;
                        d.reasonEnabled = true;

                        if (d.AverageLatency > maxLatency)
                            maxLatency = d.AverageLatency;
                    }
                }

                // Each filled slot's AverageLatencyConnector ends up as the lowest non-negative
                // neighbour value below its own; NaN counts as unset. For neighbours 5 | 12 | 8
                // the connector becomes 5. Jitter follows the same rule, but a right neighbour
                // counts only if it HasData.
                for (var j = 0; j < bitmaps.Length; j++)
                {
                    var point = bitmaps[j];

                    if (point.reasonEnabled)
                    {
                        var nextPoint = j + 1 < bitmaps.Length ? bitmaps[j + 1] : null;
                        var previousPoint = j > 0 ? bitmaps[j - 1] : null;

                        if (previousPoint != null)
                        {
                            if (point.AverageLatency > previousPoint.AverageLatency)
                                if (previousPoint.AverageLatency >= 0)
                                    point.AverageLatencyConnector = previousPoint.AverageLatency;
                            if (point.Jitter > previousPoint.Jitter)
                                if (previousPoint.Jitter >= 0)
                                    point.JitterConnector = previousPoint.Jitter;
                        }

                        if (nextPoint != null)
                        {
                            if (point.AverageLatency > nextPoint.AverageLatency &&
                                nextPoint.AverageLatency >= 0)
                                if (float.IsNaN(point.AverageLatencyConnector) || (nextPoint.AverageLatency < point.AverageLatencyConnector))
                                    point.AverageLatencyConnector = nextPoint.AverageLatency;
                            if (point.Jitter > nextPoint.Jitter)
                                if (nextPoint.Jitter >= 0)
                                    if (float.IsNaN(point.JitterConnector) || (nextPoint.Jitter < point.JitterConnector))
                                        if (nextPoint.HasData == true)
                                            point.JitterConnector = nextPoint.Jitter;
                        }
                    }
                }

                // Round the ceiling up to a tidy value: 0.123 → 0.13, 2.34 → 2.4, 7.2 → 8, and 37
                // → 40 + 10 = 50.
                if (maxLatency < .2)
                {
                    maxLatency = (float)Math.Ceiling(maxLatency * 100) / 100f;
                }
                else if (maxLatency < 4)
                {
                    maxLatency = (float)Math.Ceiling(maxLatency * 10) / 10f;
                }
                else if (maxLatency < 10)
                {
                    maxLatency = (float)Math.Ceiling(maxLatency);
                }
                else
                {
                    maxLatency = (float)Math.Ceiling(maxLatency / 10) * 10f + 10f;
                }

                // The ceiling rises at once but falls only when the new value is more than 15%
                // lower. From 50, a new 40 (20% lower) is applied and a new 45 (10% lower) is not.
                if (maxLatency > this.MaxLatency)
                {
                    this.MaxLatency = maxLatency;
                }
                else
                {
                    if ((this.MaxLatency - maxLatency) / this.MaxLatency > 0.15)
                    {
                        this.MaxLatency = maxLatency;
                    }
                }
                return bitmaps;
            }
        }


        MenuType[] bitmaps;

        /// <summary>
        /// NaN never compares equal, so the first JoinOutline call always computes a scale.
        /// </summary>
        float lastScaleMax = float.NaN;
        double lastScaleHeight = double.NaN;
        SolutionManager latencyScale;

        /// <summary>
        /// Returns the cached scale unless the height or ceiling changed. Ticks are aimed at one
        /// per 30 px, at most 10, and the step is snapped to 1, 2, 2.5, 5, 7.5 or 10 times a power
        /// of ten. For height 300 and a ceiling of 50: step 10, increment 5, so 10 ticks 30 px
        /// apart; heights 270 down to 30 are kept.
        /// </summary>
        public SolutionManager JoinOutline(DisplaySettings displaySettings, double height)
        {
            float lMax = this.DetachConfig();

            if (lastScaleHeight == height && lastScaleMax == lMax)
                return latencyScale;

            lastScaleMax = lMax;
            lastScaleHeight = height;

            var CaretheightsList = new List<float>();

            double step = height / 30;
            if (step > 10)
                step = 10;


            var increment = lMax / step;

            // Normalize to two significant digits. For 0.013, order is round(-1.886) = -2 and
            // point is 13, which snaps to 20, giving an increment of 0.02.
            var order = (int)(System.Math.Round(System.Math.Log10(increment)));
            var point = (int)(System.Math.Round((increment / (Math.Pow(10, order - 1)))));

            if (point < 10)
            {
                point *= 10;
                order--;
            }

            if (point <= 10)
            {
                point = 10;
            }
            else if (point <= 20)
            {
                point = 20;
            }
            else if (point <= 25)
            {
                point = 25;
            }
            else if (point <= 50)
            {
                point = 50;
            }
            else if (point <= 75)
            {
                point = 75;
            }
            else
            {
                point = 100;
            }

            increment = System.Math.Round((double)point / 10, 2) * (Math.Pow(10, order));

            step = System.Math.Round(lMax / increment);
            double latencyIncrement = height / (lMax / increment);

            for (int i = 1; i <= step; i++)
            {
                // Heights are measured from the top; tick marks within 10 px of the top edge are
                // dropped.
                float value = (float)(height - (i * latencyIncrement));
                if (value > 10)
                {
                    CaretheightsList.Add(value);
                }
            }

            latencyScale = new SolutionManager()
            {
                LatencyHeights = CaretheightsList,
                LatencyIncrement = (float)increment
            };

            // Fractional increments get enough decimals to show the step exactly: 0.02 gives
            // "{0:N2}ms". The search stops at 10 decimals.
            if (order < 0)
            {
                int decimals = -order;

                while (Math.Round(increment * Math.Pow(10, decimals)) != increment * Math.Pow(10, decimals) && decimals < 10)
                {
                    decimals++;
                }

                latencyScale.FormatString = "{0:N" + decimals + "}" + "ms";
            }

            return latencyScale;
        }

        /// <summary>
        /// Result of JoinOutline. The default format shows whole milliseconds.
        /// </summary>
        public class SolutionManager
        {
            public SolutionManager()
            {
                this.FormatString = "{0:0}" + "ms";
            }
            public List<float> LatencyHeights { get; set; }
            public float LatencyIncrement { get; set; }
            public string FormatString { get; set; }
        }
        /// <summary>
        /// Snapshot of the view parameters used for one fetch.
        /// </summary>
        public class BookmarkQueue
        {
            public long OldestContained { get; set; }
            public long NewestContained { get; set; }
            public long ViewLeftTicks { get; set; }
            public long ViewRightTicks { get; set; }
            public long TicksPerPoint { get; set; }
            public long OldestPossibleTicks { get; set; }
            public long MostRecentTicks { get; set; }
            public int PlotPointCount { get; set; }
            public TimeSpan ViewPeriod { get; set; }
            public bool JitterEnabled { get; set; }
            public bool RouteGraphEnabled { get; set; }

            /// <summary>
            /// Returns true when any compared field differs, so true means the view has changed
            /// since this snapshot.
            /// </summary>
            public bool RegisterCommand(BookmarkQueue other)
            {
                return !(
                    this.OldestContained == other.OldestContained &&
                    this.NewestContained == other.NewestContained &&
                    this.ViewLeftTicks == other.ViewLeftTicks &&
                    this.ViewRightTicks == other.ViewRightTicks &&
                    this.TicksPerPoint == other.TicksPerPoint &&
                    this.OldestPossibleTicks == other.OldestPossibleTicks &&
                    this.MostRecentTicks == other.MostRecentTicks &&
                    this.PlotPointCount == other.PlotPointCount &&
                    this.JitterEnabled == other.JitterEnabled &&
                    this.RouteGraphEnabled == other.RouteGraphEnabled
                    );
            }
        }

        public int ResolveWindow(long ticks, long startTicks, long ticksPerPoint)
        {
            // Ceiling division: ticks 25, start 0, 10 per point gives (25 + 9) / 10 = 3.
            return (int)((ticks - startTicks + ticksPerPoint - 1) / ticksPerPoint);
        }

        public int SplitEditor(long ticks, long startTicks, long ticksPerPoint)
        {
            // Division that truncates toward zero: the same inputs give 2.
            return (int)((ticks - startTicks) / ticksPerPoint);
        }
        public int SplitEditor(long ticks)
        {
            // Slot index relative to the current left edge.
            return SplitEditor(ticks, this.ViewLeftTime.Ticks, this.TicksPerPoint);
        }
        public int SplitEditor(System.DateTime time)
        {
            return SplitEditor(time.Ticks);
        }
        public DateTime TestStub(int index)
        {
            return ViewLeftTime + TimeSpan.FromTicks(index * TicksPerPoint);
        }
        public long PublishReference(int index)
        {
            return ViewLeftTime.Ticks + (index * TicksPerPoint);
        }
        public long PublishReference(int index, long ticksPerPoint)
        {
            // The left edge is first adjusted by EmulatorProviderSelectionType.IncreaseConnection
            // with the given width; the per-index offset uses the TicksPerPoint property.
            return EmulatorProviderSelectionType.IncreaseConnection(ViewLeftTime, ticksPerPoint).Ticks + (index * TicksPerPoint);
        }
        public void RegisterRegistry(System.DateTime rightTime)
        {
            // Enters the mode that JoinCondition later reverses and records the focus time.
            this.GraphTemporals.InteractionMode = StreamSettings.NetworkLayout.categoryEnabled;
            this.GraphTemporals.FocusRightTime = rightTime;
        }

        public bool AddToolbox(DateTime time)
        {
            var removed = false;

            lock (this.bitmapStack.reasonEnabled)
            {
                // Drops every cached bucket at or after time, from the right end; returns whether
                // any were removed. It does not wake the refresh loop.
                while (this.bitmapStack.reasonEnabled.Count > 0 && this.bitmapStack.reasonEnabled.Keys[this.bitmapStack.reasonEnabled.Count - 1] >= time.Ticks)
                {
                    this.bitmapStack.reasonEnabled.RemoveAt(this.bitmapStack.reasonEnabled.Count - 1);
                    removed = true;
                }
            }

            return removed;
        }
        public IComment NavigateConfig(System.DateTime time, double toleranceMinutes, bool reload = true)
        {
            return this.NavigateConfig(time, TimeSpan.FromMinutes(toleranceMinutes), reload);
        }

        public IComment NavigateConfig(System.DateTime time, TimeSpan tolerance, bool reload = true)
        {
            IComment c = null;
            // reload false uses the current list even when it is stale.
            if (this.commentsDirty && reload)
            {
                this.comments = this.Collector.GetComments();
                this.commentsDirty = false;
            }
            // Returns the first comment in collector order within the tolerance (strictly less),
            // not necessarily the closest one.
            foreach (var cmt in this.comments)
            {
                if ((time - cmt.Date).Duration() < tolerance)
                {
                    c = cmt;
                    break;
                }
            }
            return c;
        }

        public List<IComment> SortProcess(bool reload = true)
        {
            if (this.commentsDirty && reload)
            {
                this.comments = this.Collector.GetComments();
                this.commentsDirty = false;
            }

            // Keeps comments whose date lies within the view, both ends inclusive.
            return this.comments.Where(this.OrderView).ToList();
        }

        bool OrderView(IComment comment)
        {
            if (ViewRightTime >= comment.Date)
                if (ViewLeftTime <= comment.Date)
                    return true;
            return false;
        }

        public string ResolveCommand(DateTime time, int bucketNumber)
        {
            // Slot numbers from 0 to PlotPointCount are accepted.
            if (bucketNumber < 0 || bucketNumber > this.PlotPointCount)
                return null;

            MenuType point = null;
            // This rebuilds every slot and may change MaxLatency as a side effect.
            MenuType[] points = this.ProcessAspect();
            for (int i = 0; i < points.Length; i++)
            {
                var p = points[i];
                if (p.BucketNumber == bucketNumber)
                {
                    point = p;
                    break;
                }
            }
            if (point == null || !point.HasData)
                return null;

            string separator = "\n";
            StringBuilder sb = new StringBuilder(string.Format("{0}{1}", time.ToLocalTime(), " — "));

            // One sample shows its latency if positive; several show the count and the average,
            // lowest and highest values; none shows "lost".
            if (point.LatencyCount == 1)
            {
                if (point.AverageLatency > 0)
                    sb.Append(Environment.NewLine + "latency:" + Math.Round(point.AverageLatency, 2) + "ms");
            }
            else if (point.LatencyCount > 1)
            {
                sb.Append(Environment.NewLine + "sent:" + point.LatencyCount +
                    Environment.NewLine + "average:" + Math.Round(point.AverageLatency, 2) + "ms" +
                    separator + "lowest:" + Math.Round(point.LatencyMinimum, 2) + "ms" +
                    separator + "highest:" + Math.Round(point.LatencyMaximum, 2) + "ms");
            }
            else
            {
                sb.Append(Environment.NewLine + "lost");
            }

            if (point.LostPacketCount > 0)
            {
                sb.Append(Environment.NewLine + "lost:" + Math.Round(point.LostPacketPc, 2) + "%");
            }

            return sb.ToString();
        }

        public void OrderAssembly()
        {
            this.QuoteForm?.Invoke();
        }

        bool isHighlighted;
        /// <summary>
        /// Only a change raises CloseNode.
        /// </summary>
        public bool IsHighlighted
        {
            get { return this.isHighlighted; }
            set
            {
                if (value != this.isHighlighted)
                {
                    this.isHighlighted = value;
                    this.CloseNode?.Invoke(this);
                }
            }
        }

        bool isStarted;

        public void Dispose()
        {
            // New delegates built on the same method and target compare equal, so these remove the
            // handlers added in AllocateForm. This requires AllocateForm to have run.
            this.hostEvents.HostNameChanged -= new HostNameChangedEventHandler(this.FreeFunction);
            this.Collector.CommentsChanged -= new CommentsChangedEventHandler(this.TestXmlFile);
            this.InsertToolbar -= new MemoryScope(this.ListRegistry);
            // Cancel before Set, so the loop sees cancellation when it wakes and exits.
            this.cancellation.Cancel();
            this.updateSignal.Set();
        }
    }
}
