using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// Context object used to initiate a batch operation. This contains all the arguments for the operation as well as any temporary
    /// state and accumulated results. Once in the hand of the <see cref="ICCWinContext.BeginBatch"/> method, 
    /// this object is owned exclusively by the task and so no synchronization is necessary.
    /// </summary>
    public class DirectoryContext : ToolboxConverter
    {
        /// <summary>
        /// Initializes the operation using the given <paramref name="fileName"/> for the Squad file to save and the <paramref name="squad"/>
        /// used to package everything else.
        /// </summary>
        public DirectoryContext(string fileName, QueueQueue squad, IPingServer pingServer, bool allCollectorDataPackagedInSegment)
        {
            this.pingServer = pingServer;
            this.fileName = fileName;
            // Count is fixed from the targets given at construction and is the denominator in
            // progress messages; it does not shrink as targets are dequeued.
            this.Count = squad.Targets.Count();
            this.targetsQueue = new Queue<TemplateTable>(squad.Targets);
            this.summariesQueue = new Queue<StoreQueue>(squad.Summaries);
            this.allCollectorDataPackagedInSegment = allCollectorDataPackagedInSegment;
            // The import is created lazily, so the work runs on a pool thread only the first time
            // ImportTask.Value or BatchTask is read; later reads return the same task.
            this.ImportTask = new Lazy<Task<DatabaseHelper>>(this.StartImport);
        }

        private readonly string fileName;
        private readonly Queue<TemplateTable> targetsQueue;
        private readonly Queue<StoreQueue> summariesQueue;
        private readonly Seldevel.Controller.IPingServer pingServer;
        private readonly bool allCollectorDataPackagedInSegment;
        /// <summary>
        /// Counts targets already finished, so the one in progress is shown as processedTargets +
        /// 1, for example "3 of 10" while the third of ten targets loads.
        /// </summary>
        private int processedTargets;

        /// <summary>
        /// Gets a <see cref="Task"/> representing the ongoing batch operation.
        /// </summary>
        public Lazy<Task<DatabaseHelper>> ImportTask { get; private set; }

        /// <summary>
        /// Gets a <see cref="Task"/> representing the ongoing batch operation.
        /// </summary>
        public Task BatchTask
        {
            get { return this.ImportTask.Value; }
        }

        /// <summary>
        /// Gets the total number of targets included in the batch operation.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Gets/sets the event raised when an informational event occurs during the batch operation.
        /// </summary>
        public event StoreAttribute ShowIcon;

        /// <summary>
        /// Used to create the appropriate object to display when details need to be shown for the given exception object.
        /// </summary>
        public event VectorFactory QuoteForm;

        /// <summary>
        /// Raised when the progress of the batch operation changes.
        /// </summary>
        public event AssistantType RegisterCommand;

        /// <summary>
        /// Raised when a new status message is produced during the batch operation.
        /// </summary>
        public event VectorResolver IncreaseConnection;

        /// <summary>
        /// Gets/sets a <see cref="CancellationTokenSource"/> that can be canceled to cancel the operation.
        /// </summary>
        public CancellationTokenSource CancelToken { get; private set; } = new CancellationTokenSource();

        /// <summary>
        /// Gets the last messages produced that indicate import progress.
        /// </summary>
        public string LastStatusMessage { get; private set; }

        /// <summary>
        /// Updates <see cref="LastStatusMessage"/> and raises the progress events.
        /// </summary>
        private void RaiseProgressChanged(Seldevel.Model.IProgressChangedEventArgs e, string targetName)
        {
            // A null status message is passed through as null, so LastStatusMessage and the status
            // event are updated only when there is text, while the progress event is raised every
            // time with the percentage.
            string statusMessage = e.StatusMessage;
            if (statusMessage != null)
                statusMessage = string.Format(
                    EditorOptions.RegisterCommand(4513), this.processedTargets + 1, this.Count, targetName, e.StatusMessage);

            // Raise the events
            if (statusMessage != null)
            {
                this.LastStatusMessage = statusMessage;
                IncreaseConnection?.Invoke(statusMessage);
            }
            RegisterCommand?.Invoke(new Seldevel.Model.ProgressChangedEventArgs() { StatusMessage = statusMessage, ProgressPercent = e.ProgressPercent });
        }

        /// <summary>
        /// Targets are processed before summaries because summaries look up their collectors in the
        /// target results. A failing target does not stop the batch; its exception is recorded and
        /// reported, and it simply has no collector for the summary and start steps.
        /// </summary>
        private DatabaseHelper RunImport()
        {
            DatabaseHelper results = new DatabaseHelper();

            //
            // Create, load, and export all collectors
            //

            while (this.targetsQueue.Count > 0)
            {
                // Can't proceed?
                if (this.CancelToken.IsCancellationRequested)
                {
                    // Cancellation between items returns the results gathered so far instead of
                    // throwing, so callers still see what was imported.
                    this.ShowIcon?.Invoke(EditorOptions.RegisterCommand(4586));
                    return results;
                }
                else this.CancelToken.Token.ThrowIfCancellationRequested();

                // Get the item to process
                TemplateTable legacyTarget = this.targetsQueue.Dequeue();

                // Load the target
                AspectManager tr = this.ProcessResource(legacyTarget);

                // Capture the result for the future
                this.processedTargets++;
                // The result is recorded even on failure, so ImportTargetResults always has one
                // entry per processed target, in queue order.
                results.ImportTargetResults.Add(tr);

                // If an exception occurred, raise an event
                if (tr.Exception != null) this.QuoteForm?.Invoke(
                    BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(4619), tr.LegacyTarget.TargetName), tr.Exception);
            }

            // Wait for all collectors to be set to a pending start state before proceeding
            this.pingServer.GetRunningSquad();

            //
            // Create, load and export summaries
            //

            while (this.summariesQueue.Count > 0)
            {
                // Can't proceed?
                if (this.CancelToken.IsCancellationRequested)
                {
                    this.ShowIcon?.Invoke(EditorOptions.RegisterCommand(4586));
                    return results;
                }
                else this.CancelToken.Token.ThrowIfCancellationRequested();

                // Get the item to process
                StoreQueue summary = this.summariesQueue.Dequeue();

                // Create the ISummary
                Seldevel.Model.ISummary collectorSummary;
                // An AllTargets value of 1 reuses the server's single all-targets summary instead
                // of creating a new one, and no hosts are added to it explicitly.
                if (summary.AllTargets == 1)
                    collectorSummary = this.pingServer.GetAllTargetsSummary();
                else
                    collectorSummary = this.pingServer.CreateNewSummary(summary.SummaryCaption);

                // Create the object for capturing the porceesing results at this point
                ActivityStack smr = new ActivityStack()
                {
                    Summary = collectorSummary,
                    LegacySummary = summary,
                };
                results.ImportSummaryResults.Add(smr);

                // Add the targets to the summary
                foreach (var host in summary.Targets)
                {
                    // Summary targets are matched to imported targets by their legacy unique ID; a
                    // target that failed or was never imported has no collector and is skipped
                    // silently.
                    AspectManager dru = results.ImportTargetResults.FirstOrDefault(t => DomainLayout.RegisterCommand(t.LegacyTarget.UniqueID, host.TargetID));
                    Seldevel.Controller.ICollector col = dru?.Collector;
                    if (col != null)
                    {
                        if (summary.AllTargets != 1)
                            collectorSummary.AddHost(col.CollectorID, col.TargetHost.HostID);

                        // Add the time graph list
                        smr.SummaryItems.Add((col, col.TargetHost));
                    }
                }
            }

            // Now mark which time graphs are visible
            foreach (var smr in results.ImportSummaryResults)
                foreach (var tgd in smr.LegacySummary.TimeGraphs)
                {
                    // The host ID is resolved through the targets of every summary, not just this
                    // one, so a time graph can refer to a host listed under another summary. The
                    // first match wins if IDs repeat.
                    string id = results.ImportSummaryResults.SelectMany(s => s.LegacySummary.Targets).FirstOrDefault(h => DomainLayout.RegisterCommand(h.HostID, tgd.HostID))?.TargetID;
                    if (id != null)
                    {
                        var tr = results.ImportTargetResults.FirstOrDefault(r => DomainLayout.RegisterCommand(r.LegacyTarget.UniqueID, id));
                        if (tr?.Collector != null)
                            smr.VisibleTimeGraphs.Add((tr.Collector, tr.Collector.TargetHost));
                    }
                }

            // Start all the collectors that should be started
            foreach (var tr in results.ImportTargetResults.Where(t => t.Collector != null && !t.LegacyTarget.TargetPaused))
            {
                // Only targets that imported successfully and were not paused in the legacy data
                // are started, and this happens after all summaries and time graphs are set up.
                // The returned status is not checked.
                var status = tr.Collector.Start();
            }

            // Done, fill out some last status
            this.ShowIcon?.Invoke(EditorOptions.RegisterCommand(4656));
            return results;
        }

        private AspectManager ProcessResource(TemplateTable target)
        {
            // Every failure for this target, including cancellation thrown inside, is caught and
            // returned as a result with an exception, so one bad target cannot end the whole
            // batch.
            try
            {
                // Get the parts of the target we are interested in
                string hashID = target.RegisterCommand();

                // Delete any existing session, which could happen if the user shut down CCWin while it was in the middle of retrieving and saving results
                try { this.pingServer.DeleteSession(hashID); }
                catch { }

                // Get the parameters we will use for creating trace/import collectors
                string hostID = GroupManager.RegisterCommand(target.IP, EditorOptions.RegisterCommand(1743), target.TargetName);
                // A null file name becomes an empty group name so that the session file name can
                // still be built.
                string groupName = this.fileName ?? string.Empty;
                string sessionFileName = GroupManager.RegisterCommand(groupName, EditorOptions.RegisterCommand(4687), target.WorkspaceDataFile ?? string.Empty);

                Seldevel.Controller.ICollector col = null;

                // Watch for import
                if (this.allCollectorDataPackagedInSegment)
                {
                    // Packaged data is used only when it is found under the session file name;
                    // otherwise a fresh collector is created from the IP and DNS name, as if
                    // packaging were off.
                    if (Utils.DirectoryListSelectionType.DisconnectCondition(sessionFileName, out byte[] packageData))
                    {
                        // Use this object to cancel the activity, should that be requested
                        IProgressInfo lift = this.pingServer.CreateProgressInfo();
                        // Progress from the loader is tagged with this target's name for status
                        // messages.
                        lift.ProgressChanged += t => this.RaiseProgressChanged(t, target.TargetName);

                        // Create a registration to cancel the progress object when CancelSource is canceled
                        using (var cancelRegistration = this.CancelToken.Token.Register(() => lift?.Cancel()))
                        {
                            // Import the session with the callback that will raise our BatchProgress event
                            string importedSessionID = this.pingServer.LoadPP2(packageData, lift.LoaderID, -1, true, hashID, hostID, false);
                            // Clearing lift after loading keeps a late cancellation from
                            // cancelling a loader that has already finished; the token is then
                            // checked so a cancel during the load still ends this target.
                            lift = null; this.CancelToken.Token.ThrowIfCancellationRequested();
                            col = this.pingServer.GetCollectorByID(importedSessionID);
                        }
                    }
                    else
                    {
                        // No migratable data, just use the host name/IP to create a RealTime collector. The user is still working on importing the settings.
                        string traceID = this.pingServer.CreateNewTrace(hostID, System.Net.IPAddress.Parse(target.IP), target.Dns, null, default(System.TimeSpan), hashID, false);
                        // IPAddress.Parse throws on a malformed IP; the outer catch turns that
                        // into a failed target result.
                        col = this.pingServer.GetCollectorByID(traceID);
                    }
                }
                else
                {
                    // No migratable data, just use the host name/IP to create a RealTime collector. The user is still working on importing the settings.
                    string traceID = this.pingServer.CreateNewTrace(hostID, System.Net.IPAddress.Parse(target.IP), target.Dns, null, default(System.TimeSpan), hashID, false);
                    col = this.pingServer.GetCollectorByID(traceID);
                }

                // Checked again before persisting, so a target cancelled during creation is not
                // saved locally.
                this.CancelToken.Token.ThrowIfCancellationRequested();

                // Now persist this target to disk
                col.SetPersistenceMode(Seldevel.Persistence.SessionPersistenceMode.PersistLocally);

                // Done
                return new AspectManager() { LegacyTarget = target, Collector = col };
            }
            catch (Exception ex)
            {
                // Collector stays null here, which is what later steps rely on to skip this
                // target.
                return new AspectManager() { LegacyTarget = target, Exception = ex };
            }
        }

        #region Async Task Management

        private Task<DatabaseHelper> StartImport()
        {
            // Runs the import on the thread pool so the caller is not blocked; exceptions outside
            // per-target handling surface through the task.
            return Task.Run((Func<DatabaseHelper>)this.ExecuteImport);
        }

        private DatabaseHelper ExecuteImport()
        {
            return this.RunImport();
        }

        #endregion
    }

    public class DatabaseHelper
    {
        /// <summary>
        /// Gets a List of <see cref="AspectManager"/> objects that represent all targets that are part of the batch operation.
        /// </summary>
        public List<AspectManager> ImportTargetResults { get; private set; } = new List<AspectManager>();

        /// <summary>
        /// Gets a List of <see cref="ActivityStack"/> objects that represent all summaries that are part of the batch operation.
        /// </summary>
        public List<ActivityStack> ImportSummaryResults { get; private set; } = new List<ActivityStack>();
    }

    public class AspectManager
    {
        /// <summary>
        /// Gets/sets the target for this result.
        /// </summary>
        public TemplateTable LegacyTarget { get; set; }

        /// <summary>
        /// Gets/sets the collector for this target/result.
        /// </summary>
        public Seldevel.Controller.ICollector Collector { get; set; }

        /// <summary>
        /// Gets/sets any <see cref="Exception"/> that occurred while processing the target.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Gets a list of collectors that have visible time graphs.
        /// </summary>
        public List<Seldevel.Model.IHost> VisibleTimeGraphs { get; private set; } = new List<Seldevel.Model.IHost>();
    }

    public class ActivityStack
    {
        /// <summary>
        /// Gets/sets the summary data associated with this result.
        /// </summary>
        public StoreQueue LegacySummary { get; set; }

        /// <summary>
        /// Gets/sets the runtime summary associated with this result.
        /// </summary>
        public Seldevel.Model.ISummary Summary { get; set; }

        /// <summary>
        /// Gets a set of tuples representing Collector/ITargetHost-derived object pairs belonging to the summary.
        /// </summary>
        public List<(Seldevel.Controller.ICollector, Seldevel.Model.IHost)> SummaryItems { get; private set; } = new List<(Seldevel.Controller.ICollector, Seldevel.Model.IHost)>();

        /// <summary>
        /// Gets a list of collectors that have visible time graphs.
        /// </summary>
        public List<(Seldevel.Controller.ICollector, Seldevel.Model.IHost)> VisibleTimeGraphs { get; private set; } = new List<(Seldevel.Controller.ICollector, Seldevel.Model.IHost)>();
    }
}
