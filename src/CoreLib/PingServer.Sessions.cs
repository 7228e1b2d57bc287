/*
 * Manages collector lifetimes and stored sessions for the ping server. Live collectors sit in two
 * concurrent maps, Collectors and bdz; SplitEditor takes sentinel-mode collectors out of bdz and
 * every other collector out of Collectors. ResolveWindow looks a session up in those maps, then
 * rebuilds it from storage, and as a last step starts a new trace for it. The import methods turn
 * sample files into paused collectors and report through ProgressInfo objects that
 * CreateProgressInfo keeps in bee under their loader ID. Settings saves go through OrderView,
 * which reapplies configuration to each collector in Collectors and notifies listeners.
 */
namespace CoreLib
{
    using AngleSharp.Html.Parser;
    using ICSharpCode.SharpZipLib.Zip;
    using MagHubClient;
    using MessagePack;
    using Newtonsoft.Json;
    using Remoting;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using Utils;
    using Seldevel.Common;
    using Seldevel.Controller;
    using Seldevel.ImportExport;
    using Seldevel.Licensing;
    using Seldevel.Model;
    using Seldevel.Persistence;
    using Seldevel.Settings;

    public partial class PingServer : RemotableService, IPingServer, IDisposable
    {
        /// <summary>
        /// Finds a collector in three steps: a live match in either map, then a collector rebuilt
        /// from the stored session, then a new trace for the session's stored target. Returns null
        /// when the sentinel or magneto ID check passes, when no target is stored, or when no trace
        /// is created.
        /// </summary>
        private Collector ResolveWindow(string sessionID, bool addCollector = true)
        {
            if (!IsPersistenceInitialized())
            {
                throw new Exception(EditorOptions.RegisterCommand(91608));
            }

            // Collectors is searched before bdz, and the first entry whose SessionID passes
            // DomainLayout.RegisterCommand is returned.
            foreach (var pair in Collectors.Concat(bdz))
            {
                if (DomainLayout.RegisterCommand(pair.Value.SessionID, sessionID))
                {
                    return pair.Value;
                }
            }

            // The second argument is false in both calls to IncreaseConnection in this file; a
            // null result sends control to the target-based fallback below.
            var session = builderEvents.IncreaseConnection(sessionID, false);
            if (session != null)
            {
                if (session.CollectorMode == CollectorMode.Sentinel)
                {
                    var storedID = session.SentinelID;
                    // When the hub service or its sentinel client is missing,
                    // WindowLoader.reasonEnabled is compared in place of a unique ID.
                    var uniqueID = this.magHubService?.SentinelClient?.SentinelUniqueID ?? WindowLoader.reasonEnabled;
                    if (VectorEventArgs.RegisterCommand(storedID, uniqueID))
                    {
                        return null;
                    }
                }
                if (session.CollectorMode == CollectorMode.Magneto)
                {
                    var storedID = session.MagnetoID;
                    var uniqueID = this.magHubService?.MagnetoClient?.MagnetoUniqueID ?? WindowLoader.reasonEnabled;
                    if (VectorEventArgs.RegisterCommand(storedID, uniqueID))
                    {
                        return null;
                    }
                }

                // The session's mode and all four of its IDs go into the new collector; aggregate
                // requests are copied and the session is passed to TestStub before the collector
                // is registered.
                var collector = PublishImage(session.CollectorMode, session.SessionID, session.HubSessionID, session.MagnetoID, session.SentinelID, session.HubSentinelID);
                collector.AggregateRequests = session.AggregateSampleRequests;
                collector.TestStub(session);

                // With addCollector false the caller gets a configured collector that ShowToolbox
                // has not registered.
                if (addCollector)
                {
                    ShowToolbox(collector);
                }

                // A pending aggregation request for this collector's host and bucket size is
                // resumed. Without one, and only when generatorEnabled is set, the collector goes to ClearPage.
                var activity = session.AggregateSampleRequests.InsertToolbar(collector.ShowIcon.DbID, collector.IncreaseConnection.AggregationBucketSize);
                if (activity != null)
                {
                    collector.QuoteVector(activity);
                }
                else if (generatorEnabled)
                {
                    ClearPage(collector);
                }
                // Sentinel collectors are not passed to registryEditor.
                if (session.CollectorMode != CollectorMode.Sentinel)
                {
                    this.registryEditor?.ShowIcon(collector, collector.ReduceControl, 0);
                }
                // The first argument is false only for a Professional licence with FinalHopOnly
                // set; for example Professional with FinalHopOnly false gives true, and any other
                // licence gives true.
                collector.AdjustRoute(this.EffectiveMode() != LicenseStatusMode.Professional || !session.FinalHopOnly, ContextDesigner.reasonEnabled);
                return collector;
            }
            else
            {
                // No stored session exists, so the stored target for the ID decides whether a
                // fresh trace can be started.
                string target = builderEvents.ResolveSolution(sessionID);
                if (string.IsNullOrEmpty(target))
                {
                    // An empty target ends the lookup: storage receives the ID through
                    // SelectEmulator and no collector is returned.
                    builderEvents.MasterStorage.SelectEmulator(sessionID);
                    return null;
                }
                else
                {
                    string collectorID = string.Empty;
                    var queue = QueueStream.SaveFunction(target, false);
                    // A literal IP target is traced directly; for a host name, the address read
                    // from EditorOptions is used together with queue.Hostname. Both calls use a
                    // 2500 ms timeout.
                    if (IPAddress.TryParse(target, out IPAddress address))
                    {
                        collectorID = CreateNewTrace(queue.QuoteForm, address, queue.Hostname, string.Empty, TimeSpan.FromMilliseconds(2500), sessionID, false);
                    }
                    else
                    {
                        collectorID = CreateNewTrace(queue.QuoteForm, IPAddress.Parse(EditorOptions.RegisterCommand(91733)), queue.Hostname, string.Empty, TimeSpan.FromMilliseconds(2500), sessionID, false);
                    }

                    // An empty ID from CreateNewTrace means no collector was created, so there is
                    // nothing to look up.
                    if (string.IsNullOrEmpty(collectorID))
                    {
                        return null;
                    }

                    // Only Collectors is indexed here, so the new trace's ID must have been added
                    // there by CreateNewTrace.
                    return Collectors[collectorID];
                }
            }
        }

        /// <summary>
        /// Handles a collector status change. A closed collector is removed from the map that
        /// matches its mode, and its session is passed to SaveFunction together with the primarySquad or secondarySquad
        /// DbID. Any other status re-registers the collector through ShowToolbox.
        /// </summary>
        public void SplitEditor(ICollectorStatusEventArgs args, Collector collector)
        {
            if (args.NewStatus == CollectorStatus.Closed)
            {
                if (collector.aya != CollectorMode.Sentinel)
                {
                    // The primarySquad save runs only when this call removed the entry and
                    // primarySquad is set. The sentinel branch below saves with secondarySquad
                    // whether or not its removal succeeded.
                    if (Collectors.TryRemove(args.CollectorID, out _) && this.primarySquad != null)
                    {
                        builderEvents.MasterStorage.SquadStorage.SaveFunction(collector.SessionID, this.primarySquad.DbID);
                    }
                }
                else
                {
                    this.bdz.TryRemove(args.CollectorID, out _);
                    builderEvents.MasterStorage.SquadStorage.SaveFunction(collector.SessionID, this.secondarySquad.DbID);
                }
            }
            else
            {
                ShowToolbox(collector);
            }
            // Status events for sentinel collectors are not forwarded to CollectionStatusEvent listeners.
            if (collector.aya != CollectorMode.Sentinel)
            {
                this.CollectionStatusEvent?.Invoke(args);
            }
        }

        /// <summary>
        /// Passes the flag on to builderEvents.CloseOutline and does nothing when builderEvents is
        /// null.
        /// </summary>
        public void StartFlexMigration(bool bEnabled)
        {
            this.builderEvents?.CloseOutline(bEnabled);
        }

        /// <summary>
        /// Runs the synchronous CommandAdapter on the thread pool so the caller can await the byte
        /// result without blocking.
        /// </summary>
        public async Task<byte[]> SavePP2(string collectorID, DateTime startTime, DateTime endTime, int maxSampleCount, ILicense license)
        {
            return await Task.Run(() =>
            {
                return this.CommandAdapter(collectorID, startTime, endTime, maxSampleCount, license);
            });
        }

        /// <summary>
        /// The ID is looked up in Collectors and then in bdz through AddToolbox; it must be present
        /// in one of them, because the result is used without a null check.
        /// </summary>
        public void SaveCsv(string collectorID, Stream csvDataStream, bool wideFormat = false, string dateFormat = "u", FocusRange focusRange = null)
        {
            AddToolbox(collectorID).SplitCondition(csvDataStream, wideFormat, dateFormat, focusRange);
        }

        /// <summary>
        /// Registers a new ProgressInfo in bee under its LoaderID. Callers then hand that ID to
        /// LoadPPSample or LoadPP2 so that the import reports through this object.
        /// </summary>
        public IProgressInfo CreateProgressInfo()
        {
            var progressInfo = new ProgressInfo(base.Transport);

            lock (bee)
            {
                bee.Add(progressInfo.LoaderID, progressInfo);
            }

            // Completion removes the entry, so a finished loader ID no longer resolves through
            // TestStub or the import methods.
            progressInfo.CurrentOperationsCompleted += () =>
            {
                lock (bee)
                {
                    bee.Remove(progressInfo.LoaderID);
                }
            };
            // Cancelling the token source also removes the entry, which covers imports that never
            // raise the completion event.
            CancellationTokenRegistration cancellation = progressInfo.CancelTokenSource.Token.Register(() =>
            {
                lock (bee)
                {
                    bee.Remove(progressInfo.LoaderID);
                }
            });
            return progressInfo;
        }

        /// <summary>
        /// TryGetValue overwrites the initial value, so an unknown loader ID returns null.
        /// </summary>
        public ProgressInfo TestStub(string loaderID)
        {
            ProgressInfo progressInfo = AssemblyStack.reasonEnabled;
            this.bee.TryGetValue(loaderID, out progressInfo);
            return progressInfo;
        }

        /// <summary>
        /// Opens a stored sample file as a paused collector that needs an import before it can
        /// start, and returns its collector ID. A free-mode licence is rejected before any file
        /// access.
        /// </summary>
        public string LoadPPSample(string filePath, string loaderID)
        {
            if (this.GetCurrentLicense().IsFreeMode())
            {
                throw new CrcValidationFailedException(false);
            }

            ProgressInfo progressInfo = AssemblyStack.reasonEnabled;
            // A null or unregistered loader ID leaves progressInfo null, and a new unregistered
            // ProgressInfo is created so progress calls still have a target.
            if (loaderID != null)
            {
                bee.TryGetValue(loaderID, out progressInfo);
            }
            if (progressInfo == null)
            {
                progressInfo = new ProgressInfo(Transport);
            }

            string targetDescription;
            try
            {
                progressInfo.UpdateProgress(0f, EditorOptions.RegisterCommand(91752));
                DateTimeRange dtr;
                // DisposeWindow reads the file and reports, through its out parameters, the
                // session ID, a target description and the date range of the samples.
                PageManager pkg = builderEvents.DisposeWindow(filePath, out string sessionID, out targetDescription, out dtr);
                PackageService session = builderEvents.IncreaseConnection(sessionID, false);
                // With no stored session for the file, WindowLoader.reasonEnabled is returned in
                // place of a collector ID; the finally block still runs.
                if (session == null)
                {
                    return WindowLoader.reasonEnabled;
                }

                Collector disp = PublishImage(session.CollectorMode, session.SessionID, session.HubSessionID, session.MagnetoID, session.SentinelID, session.HubSentinelID);
                disp.AggregateRequests = session.AggregateSampleRequests;
                session.DetachForm(disp.Entities, disp.Hosts, pkg);
                session.DetachConfig(disp.Entities, disp.Hosts, dtr.Start, dtr.End, 2, -1);
                disp.InsertToolbar(session);
                // Without a stored description, the host name is used when it is non-blank and
                // passes the VectorEventArgs check; otherwise the IP address text is used.
                if (string.IsNullOrEmpty(targetDescription))
                {
                    if (!string.IsNullOrWhiteSpace(disp.ReduceControl.HostName) && VectorEventArgs.RegisterCommand(disp.ReduceControl.HostName, EditorOptions.RegisterCommand(3637)))
                    {
                        targetDescription = disp.ReduceControl.HostName;
                    }
                    else
                    {
                        targetDescription = disp.ReduceControl.IPAddress.ToString();
                    }
                }

                disp.ShowIcon.OriginalTarget = targetDescription;
                string alias = QueueStream.SaveFunction(targetDescription, false).Alias;
                if (!string.IsNullOrEmpty(alias))
                {
                    disp.ReduceControl.AliasName = alias;
                }

                // Start and stop times come from the first and last SampleSets keys, so SampleSets
                // must be non-empty or First throws InvalidOperationException.
                disp.FirstStartedAt = disp.Entities.SampleSets.First().Key;
                disp.StoppedAt = disp.Entities.SampleSets.Last().Key;
                disp.ShowIcon.ProcessResource();
                // The collector is left paused and flagged as needing an import, then registered
                // with registryEditor and ShowToolbox.
                disp.RequiresImportToStart = true;
                disp.Status = CollectorStatus.Paused;
                this.registryEditor?.ShowIcon(disp, disp.ReduceControl, 0);
                this.ShowToolbox(disp);
                progressInfo.UpdateProgress(1f, WindowLoader.reasonEnabled);
                return disp.CollectorID;
            }
            finally
            {
                // Progress completion runs in the background and a failure is passed on to CloseOutline,
                // also on early return or exception; as in LoadPP2, only when CloseOutline is set.
                if (CloseOutline != null)
                    Task.Run(progressInfo.RegisterCommand)
                        .IncreaseConnection(CloseOutline.Invoke);
            }
        }

        /// <summary>
        /// Builds a local collector from a byte buffer and returns its ID. Optionally it imports
        /// the samples into the database, and it returns WindowLoader.reasonEnabled if cancellation
        /// is seen during that import.
        /// </summary>
        public string LoadPP2(byte[] fileBytes, string loaderID, int numOfSamples, bool importToDB, string newSessionID, string targetDescription, bool bWorkspace = false)
        {
            ProgressInfo progressInfo = AssemblyStack.reasonEnabled;
            if (loaderID != null)
            {
                bee.TryGetValue(loaderID, out progressInfo);
            }
            if (progressInfo == null)
            {
                progressInfo = new ProgressInfo(Transport);
            }

            try
            {
                Collector disp = PublishImage(CollectorMode.Local, newSessionID, 0L, null, null, 0L);
                string alias = string.Empty;
                // The stream covers only the first N bytes, where N is the
                // BuilderConverter.RegisterCommand result cast to int, and not necessarily the
                // whole array.
                using (MemoryStream ms = new MemoryStream(fileBytes, 0, (int)BuilderConverter.RegisterCommand(fileBytes)))
                {
                    progressInfo.UpdateProgress(0f, EditorOptions.RegisterCommand(91823));
                    // memoryOptions?.QuoteForm is passed only when WindowTree.RegisterCommand
                    // accepts the effective licence mode; otherwise an empty string is passed.
                    ActionToken.ReplaceNode(disp, ms, progressInfo, WindowTree.RegisterCommand(this.EffectiveMode()) ? memoryOptions?.QuoteForm : string.Empty, numOfSamples);
                }

                if (string.IsNullOrEmpty(targetDescription))
                {
                    if (!string.IsNullOrWhiteSpace(disp.ReduceControl.HostName) && VectorEventArgs.RegisterCommand(disp.ReduceControl.HostName, EditorOptions.RegisterCommand(3637)))
                    {
                        targetDescription = disp.ReduceControl.HostName;
                    }
                    else
                    {
                        targetDescription = disp.ReduceControl.IPAddress.ToString();
                    }
                }

                // OriginalTarget is set before the alias is added, so it keeps the unaliased
                // description while the stored session gets the aliased one.
                disp.OriginalTarget = targetDescription;
                if (!string.IsNullOrEmpty(disp.ReduceControl.AliasName))
                {
                    targetDescription = GroupManager.RegisterCommand(targetDescription, EditorOptions.RegisterCommand(1743), disp.ReduceControl.AliasName);
                }
                // Without persistence no session is created, and the collector gets neither a
                // session nor aggregate requests.
                if (IsPersistenceInitialized())
                {
                    var session = builderEvents.QuoteForm(disp.DisconnectCondition(), targetDescription, "", "", 0L, 0L, CollectorMode.Local, false);
                    session.OriginalTarget = disp.OriginalTarget;
                    // The AdHoc setting picks the mode: AdHoc when StartNewSessionsAdHocMode is
                    // true, PersistLocally otherwise.
                    SessionPersistenceMode persistenceMode = SettingStorage.GetServerSettings().AdHocSettings.StartNewSessionsAdHocMode ? SessionPersistenceMode.AdHoc : SessionPersistenceMode.PersistLocally;
                    session.InsertToolbar(persistenceMode);
                    DynamicDnsMode dynamicDnsMode = (DynamicDnsMode)SettingStorage.GetServerSettings().DynamicDnsSettings.UpdateMode;
                    session.SaveFunction(dynamicDnsMode);
                    disp.InsertToolbar(session);
                    disp.AggregateRequests = session.AggregateSampleRequests;
                }
                // The alias lookup uses targetDescription, which may already include the alias
                // appended above.
                alias = QueueStream.SaveFunction(targetDescription, false).Alias;
                if (!string.IsNullOrEmpty(alias))
                {
                    disp.ReduceControl.AliasName = alias;
                }

                disp.FirstStartedAt = disp.Entities.SampleSets.First().Key;
                disp.StoppedAt = disp.Entities.SampleSets.Last().Key;
                // The import is checked for cancellation twice, after CloneStream and after
                // aggregation. On cancellation the new session is deleted when persistence is up,
                // and the collector is not registered.
                if (importToDB)
                {
                    progressInfo.UpdateProgress(0f, EditorOptions.RegisterCommand(91882));
                    // Entities is locked while its samples are written out, and again later for
                    // QuoteForm.
                    lock (disp.Entities)
                    {
                        disp.ShowIcon.CloneStream(disp.Entities, disp.Hosts, progressInfo);
                    }

                    if (progressInfo.CancelTokenSource.IsCancellationRequested)
                    {
                        if (IsPersistenceInitialized())
                        {
                            string val = DeleteSession(disp.SessionID);
                        }
                        return WindowLoader.reasonEnabled;
                    }

                    // Workspace loads skip sample-set aggregation; the second cancellation check
                    // still runs.
                    if (!bWorkspace)
                    {
                        disp.ProcessSampleSetAggregation(progressInfo);
                    }

                    if (progressInfo.CancelTokenSource.IsCancellationRequested)
                    {
                        if (IsPersistenceInitialized())
                        {
                            string val = DeleteSession(disp.SessionID);
                        }
                        return WindowLoader.reasonEnabled;
                    }

                    disp.ShowIcon.LoadEmulator();
                    // Only the import path registers the collector through ShowToolbox; the other
                    // path only sets RequiresImportToStart, and both register with registryEditor
                    // below.
                    lock (disp.Entities)
                    {
                        disp.Entities.QuoteForm();
                    }
                    ShowToolbox(disp);
                }
                else
                {
                    // ShowIcon may be null on this path, hence the null-conditional call.
                    disp.ShowIcon?.ProcessResource();
                    disp.RequiresImportToStart = true;
                }

                // Both paths end with a paused collector, so the caller has to start it
                // explicitly.
                disp.Status = CollectorStatus.Paused;
                this.registryEditor?.ShowIcon(disp, disp.ReduceControl, 0);
                progressInfo.UpdateProgress(1f, WindowLoader.reasonEnabled);
                return disp.CollectorID;
            }
            finally
            {
                if (CloseOutline != null)
                {
                    Task.Run(progressInfo.RegisterCommand).IncreaseConnection(CloseOutline.Invoke);
                }
            }
        }

        /// <summary>
        /// Returns true whatever the arguments.
        /// </summary>
        private bool PublishReference(uint value, bool flag)
        {
            return true;
        }

        /// <summary>
        /// Returns the first collector in Collectors whose DisconnectCondition() passes
        /// DomainLayout.RegisterCommand against the description; bdz is not searched, and null
        /// means no match.
        /// </summary>
        public Collector RegisterRegistry(string targetDescription)
        {
            foreach (var pair in Collectors)
            {
                if (DomainLayout.RegisterCommand(pair.Value.DisconnectCondition(), targetDescription))
                {
                    return pair.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks Collectors first and then bdz; returns null when neither holds the ID.
        /// </summary>
        public Collector AddToolbox(string collectorID)
        {
            Collectors.TryGetValue(collectorID, out Collector collector);
            if (collector == null)
            {
                bdz.TryGetValue(collectorID, out collector);
            }
            return collector;
        }

        /// <summary>
        /// Checks Collectors only, so IDs held only in bdz give false.
        /// </summary>
        public bool ContainsCollectorKey(string collectorID)
        {
            return Collectors.ContainsKey(collectorID);
        }

        /// <summary>
        /// Closes the collector with Close(false) from whichever map holds it. An unknown ID is
        /// ignored unless throwIfMissing is set.
        /// </summary>
        protected void NavigateConfig(string collectorID, bool throwIfMissing = false)
        {
            if (Collectors.ContainsKey(collectorID))
            {
                Collectors[collectorID].Close(false);
            }
            else
            {
                if (bdz.ContainsKey(collectorID))
                {
                    bdz[collectorID].Close(false);
                }
                else
                {
                    if (throwIfMissing)
                    {
                        throw new Exception(EditorOptions.RegisterCommand(91935));
                    }
                }
            }
        }

        public long GetSampleCountForSession(string sessionID)
        {
            return builderEvents.InsertToolbar(sessionID);
        }

        public ISessionSnapshot GetStoredSessionSnapshot(string sessionID)
        {
            return builderEvents.CloseNode(sessionID);
        }

        public ISessionSnapshot[] GetAllStoredSessions()
        {
            return this.SortProcess();
        }

        /// <summary>
        /// GetAllStoredSessions runs synchronously on the calling thread, and its finished result
        /// is wrapped in a Task.
        /// </summary>
        public Task<ISessionSnapshot[]> GetAllStoredSessionsAsync()
        {
            return Task.FromResult(GetAllStoredSessions());
        }

        /// <summary>
        /// Labels each stored snapshot using the live collectors. A running collector gives Active
        /// and a paused one gives Pause. Any other status, or no live collector, gives Preserved
        /// for AdHoc sessions and Stored for all others.
        /// </summary>
        private ISessionSnapshot[] SortProcess()
        {
            if (!IsPersistenceInitialized())
            {
                throw new Exception(EditorOptions.RegisterCommand(91982));
            }

            ISessionSnapshot[] stored = builderEvents.ShowIcon();
            // SearchStore() values must be unique across both maps, because ToDictionary throws
            // ArgumentException on a duplicate key.
            var collectorDict = Collectors.Values.Concat(bdz.Values).ToDictionary(collector => collector.SearchStore(), collector => collector);
            foreach (ISessionSnapshot snapshot in stored)
            {
                SessionState state = SessionState.Unknown;
                if (collectorDict.ContainsKey(snapshot.SessionID))
                {
                    if (collectorDict[snapshot.SessionID].Status == CollectorStatus.Running)
                    {
                        state = SessionState.Active;
                    }
                    else
                    {
                        if (collectorDict[snapshot.SessionID].Status == CollectorStatus.Paused)
                        {
                            state = SessionState.Pause;
                        }
                    }
                }
                if (state == SessionState.Unknown)
                {
                    state = snapshot.PersistenceMode == SessionPersistenceMode.AdHoc ? SessionState.Preserved : SessionState.Stored;
                }
                // The snapshots returned by storage are changed in place and then returned.
                snapshot.State = state;
            }
            return stored;
        }

        public bool HasStoredSessions()
        {
            return builderEvents.DisconnectCondition();
        }

        /// <summary>
        /// With blocking false the work runs on the thread pool and the method returns at once, so
        /// the caller never sees its completion or any exception.
        /// </summary>
        public void IncrementAdHocLoadCycles(int deleteThreshold, bool blocking = true)
        {
            if (!IsPersistenceInitialized())
            {
                throw new Exception(EditorOptions.RegisterCommand(91982));
            }

            if (blocking)
            {
                builderEvents.ProcessResource(deleteThreshold);
            }
            else
            {
                Task.Run(() =>
                {
                    builderEvents.ProcessResource(deleteThreshold);
                });
            }
        }

        public void ResolveCommand()
        {
            // Forwards to bookmarkDesigner.CloseOutline.
            this.bookmarkDesigner.CloseOutline();
        }

        /// <summary>
        /// Lists the collectors in Collectors that are not Closed; collectors in bdz are not
        /// included.
        /// </summary>
        public ICollector[] OrderAssembly()
        {
            List<ICollector> collectors = new List<ICollector>();
            foreach (KeyValuePair<string, Collector> pair in Collectors)
            {
                var collector = pair.Value;
                if (collector.Status != CollectorStatus.Closed)
                {
                    collectors.Add(collector);
                }
            }
            return collectors.ToArray();
        }

        public void PauseAllRunningCollectors()
        {
            // The values are copied before the loop, so collectors added or removed while pausing
            // do not change the iteration.
            foreach (var collector in Collectors.Values.ToList<Collector>())
            {
                if (collector != null && collector.Status == CollectorStatus.Running)
                {
                    collector.Pause();
                }
            }
        }

        public string[] GetRunningCollectorsIDs()
        {
            // Only Collectors is scanned, so running collectors held in bdz are not reported.
            return Collectors.Values.Where(collector => collector.Status == CollectorStatus.Running).Select(collector => collector.CollectorID).ToArray<string>();
        }

        public async Task<string> DeleteSessionAsync(string sessionID)
        {
            return await Task.Run(() =>
            {
                return DeleteSession(sessionID);
            });
        }

        /// <summary>
        /// Closes any live collector for the session and then deletes the session from storage,
        /// returning the string builderEvents gives back.
        /// </summary>
        public string DeleteSession(string sessionID)
        {
            if (!IsPersistenceInitialized())
            {
                throw new Exception(EditorOptions.RegisterCommand(92093));
            }

            // Only Collectors is searched, using each collector's RegisterCommand match on the
            // session ID; NavigateConfig is called without throwIfMissing.
            var collector = Collectors.Values.FirstOrDefault(item => item.RegisterCommand(sessionID));
            if (collector != null)
            {
                NavigateConfig(collector.CollectorID);
            }
            return builderEvents.ReplaceNode(sessionID);
        }

        public IMetaStuff GetSettingMetaUI(string metaUIType)
        {
            // Returns null when SettingStorage is not set.
            return (SettingStorage == null) ? null : SettingStorage.GetServerMetaStuff(metaUIType);
        }

        /// <summary>
        /// Settings are saved before OrderView runs, because OrderView reads them back from
        /// SettingStorage.
        /// </summary>
        public void SaveMetaSettings(MetaUI.MetaSettings settings)
        {
            ServerSettings serverSettings = new ServerSettings();
            settings.Save(serverSettings);
            SettingStorage.SaveServerSettings(serverSettings);
            OrderView();
        }

        /// <summary>
        /// Reloads the default configuration and trace interval, then reapplies each collector's
        /// own ConfigurationID. Afterwards it raises SettingsChangedEvent, refreshes hub clients
        /// and applies the flex-migration flag.
        /// </summary>
        private void OrderView()
        {
            ServerConfiguration serverConfiguration = SettingStorage.GetServerConfiguration(WindowLoader.reasonEnabled);
            DefaultConfigurationID = serverConfiguration.ID;
            DefaultTraceInterval = serverConfiguration.Engine.TraceInterval;
            bool startNewSessionsAdHocMode = SettingStorage.GetServerSettings().AdHocSettings.StartNewSessionsAdHocMode;
            foreach (KeyValuePair<string, Collector> keyValuePair in Collectors)
            {
                keyValuePair.Value.SetConfiguration(keyValuePair.Value.ConfigurationID);
                if (!startNewSessionsAdHocMode)
                {
                    // When ad-hoc mode is off, every collector is switched to PersistLocally; the
                    // returned task is not awaited, so the loop does not wait for it.
                    Task task = keyValuePair.Value.SetPersistenceMode(SessionPersistenceMode.PersistLocally);
                }
            }
            if (SettingsChangedEvent != null)
            {
                SettingsChangedEventArgs settingsChangedEventArgs = new SettingsChangedEventArgs();
                this.SettingsChangedEvent(settingsChangedEventArgs);
            }
            // magHubService is dereferenced without a null check here, unlike the connection-info methods.
            this.magHubService.UpdateMagHubClients(true);
            bool flexMigrationEnabled = SettingStorage.GetServerSettings().FlexMigrationEnabled;
            StartFlexMigration(flexMigrationEnabled);
        }

        public IBaseConfiguration[] GetConfigurations()
        {
            return SettingStorage.GetServerConfigurations();
        }

        public ICloudConnectSessionInfo[] GetCloudConnectSessionInfos()
        {
            // Returns only PersistAndShare collectors from Collectors, each converted through
            // ExitPartition.
            return Collectors.Values.Where(collector => collector.GetPersistenceMode() == SessionPersistenceMode.PersistAndShare).Select(ExitPartition).ToArray<ICloudConnectSessionInfo>();
        }

        public Task<ISentinelConnectionInfo> GetSentinelConnectionInfo()
        {
            // A missing hub service or sentinel client is reported as Disabled, and the
            // open-session count is the number of entries in bdz.
            var state = new SentinelConnectionInfo
            {
                ConnectionState = (magHubService?.SentinelClient?.ConnectionState ?? MagHubClientConnectionState.Disabled),
                LastConnectionErrorMessage = magHubService?.SentinelClient?.LastConnectionErrorMessage,
                OpenSentinelSessions = bdz.Count
            };
            return Task.FromResult<ISentinelConnectionInfo>(state);
        }

        public Task<IMagnetoConnectionInfo> GetMagnetoConnectionInfo()
        {
            var state = new MagnetoConnectionInfo
            {
                ConnectionState = (this.magHubService?.MagnetoClient?.ConnectionState ?? MagHubClientConnectionState.Disabled),
                LastConnectionErrorMessage = magHubService?.MagnetoClient?.LastConnectionErrorMessage,
                OpenMagnetoSessions = (from kv in Collectors where kv.Value.ReplaceNode select kv).Count()
            };
            return Task.FromResult<IMagnetoConnectionInfo>(state);
        }
    }
}
