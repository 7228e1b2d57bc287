using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.ExceptionManagement;
using Seldevel.Model;
using Seldevel.Persistence;
using Seldevel.Persistence.Sqlite;
using Utils;

namespace CoreLib
{
    /// <summary>
    /// One stored session: its ids and modes (kept in the master data file) and its data in the
    /// session's period files. Hosts go to Targets, sample sets to SampleSets and comments to
    /// Comments through the project's plain inserts and selects; routes, host updates and the
    /// master rows go through the query classes whose SQL is hidden.
    /// </summary>
    public partial class FunctionSettings : PackageService
    {
        private const byte SampleSetFormat = 1;

        private readonly PaneProvider container;
        private readonly Action<Exception> raiseError;
        private readonly TemplateInvoker master;
        private readonly FileLayout aggregation;
        private readonly object storeLock = new object();
        // Per session file: collector host id -> its Targets row, and the routes written there.
        private readonly Dictionary<string, Dictionary<int, int>> storedHosts = new Dictionary<string, Dictionary<int, int>>();
        private readonly Dictionary<string, Dictionary<RegistryTree, long>> storedRoutes = new Dictionary<string, Dictionary<RegistryTree, long>>();
        private readonly Dictionary<string, Dictionary<(long, long), bool>> storedComments = new Dictionary<string, Dictionary<(long, long), bool>>();
        private readonly Dictionary<long, ExceptionBundle> exceptions = new Dictionary<long, ExceptionBundle>();
        private SessionPersistenceMode persistenceMode = SessionPersistenceMode.PersistLocally;
        private DynamicDnsMode dynamicDnsMode;
        private bool finalHopOnly;
        private bool reopened;
        private bool loadingHosts;

        /// <summary>
        /// The session file written now; PaneProvider points it at the page of the current period.
        /// </summary>
        internal PageManager reasonEnabled;

        /// <summary>
        /// Set once the session is released: aggregation stops.
        /// </summary>
        public bool dataMap;

        public FunctionSettings(PaneProvider container, Action<Exception> raiseError, PageManager page, TemplateInvoker master)
        {
            this.container = container;
            this.raiseError = raiseError;
            this.master = master;
            reasonEnabled = page;
            aggregation = new FileLayout(page, Raise, this, master);
        }

        public event AddinDictionary RegisterCommand;
        public event QueueLayout IncreaseConnection;
        public event Action QuoteForm;
        public event Action<ComponentTree> ShowIcon;

        public long DbID { get; internal set; }
        public string SessionID { get; set; }
        public long HubSessionID { get; set; }
        public string SentinelID { get; set; }
        public long HubSentinelID { get; set; }
        public string MagnetoID { get; set; }
        public CollectorMode CollectorMode { get; set; }
        public string OriginalTarget { get; set; }
        public int AdHocLoadCycles { get; private set; }
        public SessionPersistenceMode PersistenceMode => persistenceMode;
        public DynamicDnsMode DynamicDnsMode => dynamicDnsMode;
        public bool FinalHopOnly => finalHopOnly;
        public DomainResolver AggregateSampleRequests => aggregation;

        /// <summary>
        /// True for a session created in this run, false for one opened from the store.
        /// </summary>
        public bool TestXmlFile => !reopened;

        /// <summary>
        /// True while the collector's data is not in the store yet (loaded but not imported);
        /// aggregation waits for it.
        /// </summary>
        public bool ShowToolbox { get; private set; }

        private void Raise(Exception ex)
        {
            raiseError?.Invoke(ex);
        }

        #region Session (master data file)

        /// <summary>
        /// Opens a stored session: takes its ids and modes from its master row. A session that is
        /// not stored is registered when createNotFound is set, else this returns false.
        /// </summary>
        public bool ConnectActivator(string sessionID, bool createNotFound)
        {
            SessionID = sessionID;
            ContextScope stored = master?.DisconnectCondition(sessionID);
            if (stored == null)
            {
                if (!createNotFound)
                {
                    return false;
                }
                master?.TestXmlFile(this);
                return true;
            }
            reopened = true;
            DbID = stored.DbID;
            OriginalTarget = stored.OriginalTarget;
            persistenceMode = stored.PersistenceMode;
            dynamicDnsMode = stored.DynamicDnsMode;
            AdHocLoadCycles = stored.AdHocLoadCycles;
            SentinelID = stored.SentinelID;
            HubSentinelID = stored.HubSentinelID;
            MagnetoID = stored.MagnetoID;
            HubSessionID = stored.HubSessionID;
            CollectorMode = stored.CollectorMode;
            return true;
        }

        /// <summary>
        /// Reads the session's ids and modes from the master data file again.
        /// </summary>
        public void ListRegistry()
        {
            ConnectActivator(SessionID, false);
        }

        /// <summary>
        /// The modes below are kept here; writing them into the master row has no query class.
        /// </summary>
        public void InsertToolbar(SessionPersistenceMode mode)
        {
            if (persistenceMode != mode)
            {
                persistenceMode = mode;
                IncreaseConnection?.Invoke();
            }
        }

        public void SaveFunction(DynamicDnsMode mode)
        {
            if (dynamicDnsMode != mode)
            {
                dynamicDnsMode = mode;
                IncreaseConnection?.Invoke();
            }
        }

        public void DisconnectCondition(bool finalHopOnly)
        {
            if (this.finalHopOnly != finalHopOnly)
            {
                this.finalHopOnly = finalHopOnly;
                IncreaseConnection?.Invoke();
            }
        }

        public void AllocateForm(int adHocLoadCycles)
        {
            AdHocLoadCycles = adHocLoadCycles;
        }

        /// <summary>
        /// The hub's last sample set of this session (master row, NodeDictionary).
        /// </summary>
        public void SelectEmulator(long lastHubSampleSetID)
        {
            master?.SelectEmulator(DbID, lastHubSampleSetID);
        }

        public void ProcessResource()
        {
            ShowToolbox = true;
        }

        public void LoadEmulator()
        {
            ShowToolbox = false;
        }

        /// <summary>
        /// Lets the session go: aggregation stops and the files' connections are closed.
        /// </summary>
        public void ResolveWindow()
        {
            dataMap = true;
            ClosePciture();
        }

        public void ProcessAspect()
        {
            dataMap = false;
        }

        /// <summary>
        /// Closes the connections of the session's files; they open again on the next use.
        /// </summary>
        public void ClosePciture()
        {
            SearchNetwork(AllPages());
        }

        /// <summary>
        /// The given files are left behind (the session moved on to a newer period): their
        /// connections are closed.
        /// </summary>
        public void SearchNetwork(List<PageManager> pages)
        {
            foreach (PageManager page in pages)
            {
                using (PageManager.NetworkStack scope = page.CloneStream())
                {
                    scope.SearchStore(false);
                }
            }
        }

        /// <summary>
        /// A batch of the session's writes was committed.
        /// </summary>
        public void DisconnectQueue()
        {
            QuoteForm?.Invoke();
        }

        public void PublishImage(long id, ExceptionBundle bundle)
        {
            lock (exceptions)
            {
                exceptions[id] = bundle;
            }
        }

        public List<ExceptionBundle> QuoteVector()
        {
            lock (exceptions)
            {
                return exceptions.Values.ToList();
            }
        }

        public void DisableFunction()
        {
            lock (exceptions)
            {
                exceptions.Clear();
            }
        }

        public void ReplaceAssistant(long id)
        {
            lock (exceptions)
            {
                exceptions.Remove(id);
            }
        }

        #endregion

        #region Writing

        /// <summary>
        /// The page that takes data of the given time: the session's writable file covering it,
        /// else the one the container starts for that period; the current one when the session
        /// has no container.
        /// </summary>
        private PageManager PageFor(DateTime time)
        {
            if (container == null)
            {
                return reasonEnabled;
            }
            PageManager covering = master?.JoinOutline(SessionID, time, time, true)?.LastOrDefault();
            return covering ?? container.ResolveWindow(SessionID, EmulatorProviderSelectionType.InsertToolbar(time));
        }

        /// <summary>
        /// Runs the writes on the page in one transaction.
        /// </summary>
        private void Write(PageManager page, Action<PageManager> write)
        {
            page.ResolveSolution(connection =>
            {
                using (SqliteTransaction transaction = connection.BeginTransaction())
                {
                    write(page);
                    transaction.Commit();
                }
            });
        }

        /// <summary>
        /// Writes a finished sample set through the container's persist loop (or at once when the
        /// session has no container).
        /// </summary>
        public void SearchProcess(ComponentTree sampleSet, ConditionContext context, Hosts hosts)
        {
            if (container != null)
            {
                container.DetachForm(sessionID => page => WriteSampleSet(page, sampleSet), SessionID, EmulatorProviderSelectionType.InsertToolbar(sampleSet.TraceDatime));
                return;
            }
            Write(reasonEnabled, page => WriteSampleSet(page, sampleSet));
        }

        /// <summary>
        /// Writes a batch of finished sample sets.
        /// </summary>
        public void DetachTreeNode(ConditionContext context, List<ComponentTree> sampleSets)
        {
            foreach (ComponentTree sampleSet in sampleSets)
            {
                SearchProcess(sampleSet, context, hosts: null);
            }
        }

        /// <summary>
        /// Writes everything held in memory that is not stored yet: hosts, routes, comments and,
        /// with withSampleSets, the finished sample sets. False when a write failed.
        /// </summary>
        public bool SearchStore(ConditionContext context, Hosts hosts, bool withSampleSets = true)
        {
            try
            {
                Store(context, hosts, withSampleSets, null);
                return true;
            }
            catch (Exception ex)
            {
                Raise(ex);
                return false;
            }
        }

        /// <summary>
        /// Imports the collector's data into the store with progress; a cancelled import stops
        /// between pages.
        /// </summary>
        public void CloneStream(ConditionContext context, Hosts hosts, ProgressInfo progress)
        {
            Store(context, hosts, true, progress);
            if (progress == null || !progress.CancelTokenSource.IsCancellationRequested)
            {
                ShowToolbox = false;
            }
        }

        private void Store(ConditionContext context, Hosts hosts, bool withSampleSets, ProgressInfo progress)
        {
            List<ComponentTree> pending = withSampleSets
                ? context.SampleSets.QuoteVector.Where(s => s.IsComplete && s.DbID == 0).ToList()
                : new List<ComponentTree>();
            // Hosts, routes and comments go to the current file, the sample sets to their period's.
            Write(reasonEnabled, page =>
            {
                foreach (Host host in hosts.GetHosts())
                {
                    StoreHost(page, host);
                }
                foreach (RegistryTree route in context.Routes.QuoteForm)
                {
                    StoreRoute(page, route);
                }
                foreach (CommentToken comment in context.Comments.InsertToolbar())
                {
                    StoreComment(page, comment);
                }
            });
            float done = 0;
            foreach (IGrouping<PageManager, ComponentTree> group in pending.GroupBy(s => PageFor(s.TraceDatime)).ToList())
            {
                if (progress != null && progress.CancelTokenSource.IsCancellationRequested)
                {
                    return;
                }
                Write(group.Key, page =>
                {
                    foreach (ComponentTree sampleSet in group)
                    {
                        WriteSampleSet(page, sampleSet);
                    }
                });
                done += group.Count();
                progress?.UpdateProgress(done / pending.Count * 100f, string.Empty);
            }
        }

        /// <summary>
        /// Stores a new route (RouteInsert, then one FormStack row per hop).
        /// </summary>
        public void ReplaceNode(RegistryTree route, ConditionContext context, Hosts hosts)
        {
            Write(reasonEnabled, page => StoreRoute(page, route));
        }

        /// <summary>
        /// A stored sample set moved to another route (ClientStream).
        /// </summary>
        public void ReduceControl(ComponentTree sampleSet, ConditionContext context, Hosts hosts, long routeDbID)
        {
            if (sampleSet.DbID == 0)
            {
                return;
            }
            PageManager page = PageFor(sampleSet.TraceDatime);
            page.ResolveSolution(connection =>
            {
                ClientStream update = page.JoinCondition<ClientStream>(true);
                update.IDParam.Value = (int)sampleSet.DbID;
                update.RouteIDParam.Value = (int)routeDbID;
                update.InsertToolbar();
            });
        }

        /// <summary>
        /// Stores a new or changed host in the current file.
        /// </summary>
        public void AttachView(Host host)
        {
            if (loadingHosts || host == null || host.HostID <= 0)
            {
                return;
            }
            Write(reasonEnabled, page => StoreHost(page, host, true));
        }

        public void DisposeWindow(Hosts hosts)
        {
            Write(reasonEnabled, page =>
            {
                foreach (Host host in hosts.GetHosts())
                {
                    StoreHost(page, host);
                }
            });
        }

        /// <summary>
        /// Stores a comment change: every add, edit and delete is a row of its own, the newest
        /// update number wins; a deleted comment has no value.
        /// </summary>
        public void FreeFunction(CommentToken comment)
        {
            Write(reasonEnabled, page => StoreComment(page, comment));
        }

        /// <summary>
        /// Deletes the stored sample sets of the range (ViewOptions).
        /// </summary>
        public void RebuildBuilder(ConditionContext context, Hosts hosts, DateTime start, DateTime end)
        {
            foreach (PageManager page in Pages(start, end, true))
            {
                page.ResolveSolution(connection =>
                {
                    ViewOptions delete = page.JoinCondition<ViewOptions>(true);
                    delete.StartTime.Value = EmulatorProviderSelectionType.InsertToolbar(start);
                    delete.EndTime.Value = EmulatorProviderSelectionType.InsertToolbar(end);
                    delete.SessionDbID.Value = DbID;
                    delete.InsertToolbar();
                });
            }
        }

        /// <summary>
        /// The session's files over the range; a session without master storage is its one file.
        /// </summary>
        private List<PageManager> Pages(DateTime start, DateTime end, bool writableOnly = false)
        {
            if (master == null)
            {
                return new List<PageManager> { reasonEnabled };
            }
            return master.JoinOutline(SessionID, start, end, writableOnly) ?? new List<PageManager>();
        }

        private List<PageManager> AllPages()
        {
            return master == null ? new List<PageManager> { reasonEnabled } : master.DetachTreeNode(SessionID).ToList();
        }

        private static Dictionary<TKey, TValue> For<TKey, TValue>(Dictionary<string, Dictionary<TKey, TValue>> byPage, PageManager page)
        {
            if (!byPage.TryGetValue(page.SaveFunction, out Dictionary<TKey, TValue> map))
            {
                map = new Dictionary<TKey, TValue>();
                byPage[page.SaveFunction] = map;
            }
            return map;
        }

        /// <summary>
        /// The host's Targets row in the page, written first when missing (HostInsert); with
        /// update an existing row is rewritten (ComponentLayout). The empty host has no row (0).
        /// </summary>
        private int StoreHost(PageManager page, Host host, bool update = false)
        {
            if (host == null || host.HostID <= 0)
            {
                return 0;
            }
            Dictionary<int, int> hostRows;
            lock (storeLock)
            {
                hostRows = For(storedHosts, page);
                if (hostRows.TryGetValue(host.HostID, out int known) && !update)
                {
                    return known;
                }
            }
            if (hostRows.TryGetValue(host.HostID, out int row))
            {
                ComponentLayout change = page.JoinCondition<ComponentLayout>(true);
                change.IDParam.Value = row;
                change.IPParam.Value = host.IPAddress?.ToString() ?? string.Empty;
                change.DNSParam.Value = host.HostName ?? string.Empty;
                change.DescriptionParam.Value = host.SaveFunction();
                change.HostIDParam.Value = host.HostID;
                change.UpdateNumber.Value = host.UpdateNumber;
                try
                {
                    change.InsertToolbar();
                }
                catch (SqliteException ex)
                {
                    Raise(ex);
                }
                return row;
            }
            HostInsert insert = page.JoinCondition<HostInsert>(true);
            insert.IPParam.Value = host.IPAddress?.ToString() ?? string.Empty;
            insert.DNSParam.Value = host.HostName ?? string.Empty;
            insert.DescriptionParam.Value = host.SaveFunction();
            insert.HostIDParam.Value = host.HostID;
            insert.UpdateNumber.Value = host.UpdateNumber;
            row = insert.SaveFunction();
            lock (storeLock)
            {
                hostRows[host.HostID] = row;
            }
            if (page == reasonEnabled)
            {
                host.DbID = row;
            }
            return row;
        }

        /// <summary>
        /// The route's row in the page (0 when its write failed). The route's SQL is hidden, so a
        /// failure is reported and the sample sets are written without it: they carry their hops.
        /// </summary>
        private long StoreRoute(PageManager page, RegistryTree route)
        {
            Dictionary<RegistryTree, long> routeRows;
            lock (storeLock)
            {
                routeRows = For(storedRoutes, page);
                if (routeRows.TryGetValue(route, out long known))
                {
                    return known;
                }
                // One attempt per route and file.
                routeRows[route] = 0;
            }
            try
            {
                RouteInsert insert = page.JoinCondition<RouteInsert>(true);
                insert.PopularityParam.Value = (long)route.RegisterCommand;
                insert.RouteIDParam.Value = route.RouteID;
                long dbID = insert.SearchProcess();
                FormStack hops = page.JoinCondition<FormStack>(true);
                foreach (KeyValuePair<ushort, Host> hop in route.Hosts)
                {
                    hops.RouteParam.Value = (int)dbID;
                    hops.HostParam.Value = StoreHost(page, hop.Value);
                    hops.HopParam.Value = (int)hop.Key;
                    hops.InsertToolbar();
                }
                lock (storeLock)
                {
                    routeRows[route] = dbID;
                }
                if (page == reasonEnabled)
                {
                    route.DbID = dbID;
                }
                return dbID;
            }
            catch (SqliteException ex)
            {
                Raise(ex);
                return 0;
            }
        }

        private void StoreComment(PageManager page, CommentToken comment)
        {
            lock (storeLock)
            {
                // A change already written to this file is not written again.
                Dictionary<(long, long), bool> written = For(storedComments, page);
                if (written.ContainsKey((comment.CommentID, comment.UpdateNumber)))
                {
                    return;
                }
            }
            CommentInsert insert = page.JoinCondition<CommentInsert>(true);
            insert.SessionIDParam.Value = DbID;
            insert.ContentsParam.Value = comment.Deleted ? (object)DBNull.Value : comment.Contents ?? string.Empty;
            insert.DateParam.Value = EmulatorProviderSelectionType.InsertToolbar(comment.Date);
            insert.CommentIDParam.Value = comment.CommentID;
            insert.UpdateNumberParam.Value = comment.UpdateNumber;
            insert.SaveFunction();
            lock (storeLock)
            {
                For(storedComments, page)[(comment.CommentID, comment.UpdateNumber)] = true;
            }
        }

        /// <summary>
        /// Writes a sample set once (SampleSetInsert), after its route and hosts; it gets its row
        /// id and is announced.
        /// </summary>
        private void WriteSampleSet(PageManager page, ComponentTree sampleSet)
        {
            if (sampleSet.DbID != 0)
            {
                return;
            }
            RegistryTree route = sampleSet.RegisterCommand;
            long routeRow = StoreRoute(page, route);
            var hops = new List<(ushort, int, float)>();
            foreach (KeyValuePair<ushort, Host> hop in route.Hosts)
            {
                float latency;
                lock (sampleSet.HostLatencies)
                {
                    if (!sampleSet.HostLatencies.TryGetValue(hop.Key, out latency))
                    {
                        latency = float.NaN;
                    }
                }
                hops.Add((hop.Key, StoreHost(page, hop.Value), latency));
            }
            SampleSetInsert insert = page.JoinCondition<SampleSetInsert>(true);
            insert.RouteParam.Value = (int)DbID;
            insert.DateTimeParam.Value = EmulatorProviderSelectionType.InsertToolbar(sampleSet.TraceDatime);
            insert.LatenciesParam.Value = EncodeSampleSet(sampleSet, routeRow, hops);
            sampleSet.DbID = insert.SaveFunction();
            ShowIcon?.Invoke(sampleSet);
        }

        /// <summary>
        /// The Latencies blob: format byte, flags (start trace, complete, route changed, target
        /// answered), route row, route id, trace number, interval ticks, then per hop its number,
        /// host row and latency (NaN when the hop has none).
        /// </summary>
        internal static byte[] EncodeSampleSet(ComponentTree sampleSet, long routeRow, List<(ushort, int, float)> hops)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(SampleSetFormat);
                writer.Write((byte)((sampleSet.IsStartTrace ? 1 : 0) | (sampleSet.IsComplete ? 2 : 0) | (sampleSet.RouteChanged ? 4 : 0) | (sampleSet.TargetPositionerResponded ? 8 : 0)));
                writer.Write(routeRow);
                writer.Write(sampleSet.RegisterCommand?.RouteID ?? 0L);
                writer.Write(sampleSet.TraceNumber);
                writer.Write(sampleSet.TraceInterval.Ticks);
                writer.Write((ushort)hops.Count);
                foreach ((ushort hop, int host, float latency) in hops)
                {
                    writer.Write(hop);
                    writer.Write(host);
                    writer.Write(latency);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        #endregion

        #region Reading

        /// <summary>
        /// Binds MenuItemSettings so that it returns every sample set of the range (step 1), or
        /// only the first and the last; the page kind decides which of its two texts runs.
        /// </summary>
        private static void BindSampleRange(PageManager page, MenuItemSettings query, DateTime start, DateTime end, bool firstAndLastOnly)
        {
            bool alternate = page.QuoteForm == DomainStream.dataMap || page.QuoteForm == DomainStream.previousAddress;
            query.StartTimeParam.Value = EmulatorProviderSelectionType.InsertToolbar(start);
            query.EndTimeParam.Value = EmulatorProviderSelectionType.InsertToolbar(end);
            query.ExtraSamplesBeforeParam.Value = 1;
            query.MaxSamplesToLoad.Value = alternate ? (firstAndLastOnly ? 1 : 2) : (firstAndLastOnly ? 2 : 3);
        }

        /// <summary>
        /// Hosts stored in a page (TemplateSet): each row is matched to the collector's host of
        /// that address or added; the page's row ids are remembered.
        /// </summary>
        private Dictionary<int, Host> LoadHosts(PageManager page, Hosts hosts)
        {
            var byRow = new Dictionary<int, Host>();
            var rows = new List<(int, string, string, string)>();
            page.ResolveSolution(connection =>
            {
                using (PageEditor reader = page.JoinCondition<TemplateSet>(true).SearchStore())
                {
                    while (reader.Read())
                    {
                        rows.Add((reader.GetInt32(0), reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3), reader.IsDBNull(5) ? null : reader.GetString(5)));
                    }
                }
            });
            loadingHosts = true;
            try
            {
                foreach ((int row, string ip, string name, string description) in rows)
                {
                    if (!IPAddress.TryParse(ip, out IPAddress address) || address.Equals(IPAddress.None))
                    {
                        continue;
                    }
                    bool custom = description != null && description.StartsWith("{", StringComparison.Ordinal);
                    Host host = hosts.GetOrAddHost(null, name, address, custom ? string.Empty : description, null);
                    if (custom)
                    {
                        try
                        {
                            foreach (KeyValuePair<string, string> value in JsonConvert.DeserializeObject<Dictionary<string, string>>(description))
                            {
                                host.ShowIcon(value.Key, value.Value);
                            }
                        }
                        catch (JsonException)
                        {
                        }
                    }
                    else if (!string.IsNullOrEmpty(description) && string.IsNullOrEmpty(host.AliasName))
                    {
                        host.AliasName = description;
                    }
                    byRow[row] = host;
                    lock (storeLock)
                    {
                        For(storedHosts, page)[host.HostID] = row;
                    }
                    if (page == reasonEnabled)
                    {
                        host.DbID = row;
                    }
                }
            }
            finally
            {
                loadingHosts = false;
            }
            return byRow;
        }

        /// <summary>
        /// Loads the session's stored hosts into hosts.
        /// </summary>
        public void DetachActivator(Hosts hosts)
        {
            foreach (PageManager page in AllPages())
            {
                LoadHosts(page, hosts);
            }
        }

        /// <summary>
        /// Loads hosts and comments of an imported file.
        /// </summary>
        public void DetachForm(ConditionContext context, Hosts hosts, PageManager page)
        {
            LoadHosts(page, hosts);
            LoadComments(page, context, DateTime.MinValue, DateTime.MaxValue);
        }

        /// <summary>
        /// Times of the session's first and last stored sample set (default when none).
        /// </summary>
        public void DetachForm(ConditionContext context, Hosts hosts, out DateTime start, out DateTime end)
        {
            DateTime first = default(DateTime), last = default(DateTime);
            foreach (PageManager page in AllPages())
            {
                page.ResolveSolution(connection =>
                {
                    MenuItemSettings query = page.JoinCondition<MenuItemSettings>(true);
                    query.SessionParam.Value = DbID;
                    BindSampleRange(page, query, new DateTime(0L, DateTimeKind.Utc), DateTime.MaxValue, true);
                    using (PageEditor reader = query.SearchStore())
                    {
                        while (reader.Read())
                        {
                            DateTime time = EmulatorProviderSelectionType.SearchStore(reader.GetInt64(MenuItemSettings.TimeColumn));
                            if (first == default(DateTime) || time < first)
                            {
                                first = time;
                            }
                            if (time > last)
                            {
                                last = time;
                            }
                        }
                    }
                });
            }
            start = first;
            end = last;
        }

        /// <summary>
        /// Loads the stored sample sets of [start, end) into the context, with up to
        /// extraSamplesBefore earlier ones and, when maxSamplesToLoad is positive, only the newest
        /// that many; the comments of the range come along. Sample sets whose route can't be
        /// rebuilt are reported through RegisterCommand.
        /// </summary>
        public void DetachConfig(ConditionContext context, Hosts hosts, DateTime start, DateTime end, int extraSamplesBefore, int maxSamplesToLoad)
        {
            var missingRoutes = new List<int>();
            var failed = new List<long>();
            List<ComponentTree> loaded = ReadSampleSets(context, hosts, start, end, missingRoutes, failed);
            if (extraSamplesBefore > 0)
            {
                // The earlier ones are looked for in a window of that many intervals before start.
                TimeSpan interval = loaded.Select(s => s.TraceInterval).FirstOrDefault(i => i > TimeSpan.Zero);
                if (interval <= TimeSpan.Zero)
                {
                    interval = TimeSpan.FromMinutes(1);
                }
                List<ComponentTree> before = ReadSampleSets(context, hosts, start - TimeSpan.FromTicks(interval.Ticks * (extraSamplesBefore + 1)), start, missingRoutes, failed);
                loaded.InsertRange(0, before.Skip(Math.Max(0, before.Count - extraSamplesBefore)));
            }
            if (maxSamplesToLoad > 0 && loaded.Count > maxSamplesToLoad)
            {
                loaded = loaded.Skip(loaded.Count - maxSamplesToLoad).ToList();
            }
            lock (context)
            {
                context.SampleSets.AttachView(loaded);
            }
            foreach (PageManager page in Pages(start, end))
            {
                LoadComments(page, context, start, end);
            }
            if (missingRoutes.Count > 0 || failed.Count > 0)
            {
                RegisterCommand?.Invoke(missingRoutes.Distinct().ToArray(), failed.ToArray(), 0, new Exception[0]);
            }
        }

        /// <summary>
        /// Stored sample sets of (startDbID, endDbID], at most limit, in time order; they are not
        /// added to the context.
        /// </summary>
        public ComponentTree[] JoinCondition(ConditionContext context, Hosts hosts, long startDbID, long endDbID, int limit)
        {
            var missingRoutes = new List<int>();
            var failed = new List<long>();
            return ReadSampleSets(context, hosts, new DateTime(0L, DateTimeKind.Utc), DateTime.MaxValue, missingRoutes, failed)
                .Where(s => s.DbID > startDbID && s.DbID <= endDbID)
                .Take(limit < 0 ? int.MaxValue : limit)
                .ToArray();
        }

        private List<ComponentTree> ReadSampleSets(ConditionContext context, Hosts hosts, DateTime start, DateTime end, List<int> missingRoutes, List<long> failed)
        {
            var result = new List<ComponentTree>();
            foreach (PageManager page in Pages(start, end))
            {
                Dictionary<int, Host> hostRows = LoadHosts(page, hosts);
                var rows = new List<(long, long, byte[])>();
                page.ResolveSolution(connection =>
                {
                    MenuItemSettings query = page.JoinCondition<MenuItemSettings>(true);
                    query.SessionParam.Value = DbID;
                    BindSampleRange(page, query, start, end, false);
                    using (PageEditor reader = query.SearchStore())
                    {
                        while (reader.Read())
                        {
                            rows.Add((reader.GetInt64(MenuItemSettings.DbIDColumn), reader.GetInt64(MenuItemSettings.TimeColumn), (byte[])reader.GetValue(MenuItemSettings.LatenciesColumn)));
                        }
                    }
                });
                foreach ((long dbID, long time, byte[] blob) in rows)
                {
                    ComponentTree sampleSet = DecodeSampleSet(context, hostRows, hosts?.EmptyHost, dbID, EmulatorProviderSelectionType.SearchStore(time), blob, missingRoutes);
                    if (sampleSet == null)
                    {
                        failed.Add(dbID);
                    }
                    else
                    {
                        result.Add(sampleSet);
                    }
                }
            }
            return result.OrderBy(s => s.TraceDatime).ToList();
        }

        /// <summary>
        /// Rebuilds a sample set from its blob. Its route is the context's route of that row, else
        /// the context's route with the same hosts, else a new route of the stored hops.
        /// </summary>
        internal static ComponentTree DecodeSampleSet(ConditionContext context, Dictionary<int, Host> hostRows, Host emptyHost, long dbID, DateTime time, byte[] blob, List<int> missingRoutes)
        {
            if (blob == null || blob.Length < 36 || blob[0] != SampleSetFormat)
            {
                return null;
            }
            using (var reader = new BinaryReader(new MemoryStream(blob)))
            {
                reader.ReadByte();
                byte flags = reader.ReadByte();
                long routeRow = reader.ReadInt64();
                reader.ReadInt64();
                long traceNumber = reader.ReadInt64();
                var interval = TimeSpan.FromTicks(reader.ReadInt64());
                int count = reader.ReadUInt16();
                var routeHosts = new RouteHosts();
                var latencies = new List<(ushort, float)>();
                bool complete = true;
                for (int i = 0; i < count; i++)
                {
                    ushort hop = reader.ReadUInt16();
                    int hostRow = reader.ReadInt32();
                    float latency = reader.ReadSingle();
                    Host host = emptyHost;
                    if (hostRow != 0 && !hostRows.TryGetValue(hostRow, out host))
                    {
                        complete = false;
                    }
                    routeHosts.Set(hop, host);
                    if (!float.IsNaN(latency))
                    {
                        latencies.Add((hop, latency));
                    }
                }

                RegistryTree route = routeRow != 0 ? context.Routes.CloneStream(routeRow) : null;
                if (route == null)
                {
                    if (!complete)
                    {
                        missingRoutes.Add((int)routeRow);
                        return null;
                    }
                    route = context.Routes.QuoteForm.FirstOrDefault(r => r.Hosts.HasSameHosts(routeHosts));
                    if (route == null)
                    {
                        route = new RegistryTree(routeHosts) { DbID = routeRow, IsComplete = true };
                        context.Routes.SaveFunction(route);
                    }
                }

                var sampleSet = new ComponentTree((flags & 1) != 0, DateTime.SpecifyKind(time, DateTimeKind.Utc), interval, route)
                {
                    DbID = dbID,
                    TraceNumber = traceNumber,
                    IsComplete = (flags & 2) != 0,
                    RouteChanged = (flags & 4) != 0,
                    TargetPositionerResponded = (flags & 8) != 0
                };
                foreach ((ushort hop, float latency) in latencies)
                {
                    sampleSet.HostLatencies.IncreaseConnection(hop, latency);
                }
                return sampleSet;
            }
        }

        /// <summary>
        /// Comments of a page in the range (ComponentInvoker); each comment's newest change wins,
        /// deleted ones are left out.
        /// </summary>
        private void LoadComments(PageManager page, ConditionContext context, DateTime start, DateTime end)
        {
            var changes = new List<CommentToken>();
            page.ResolveSolution(connection =>
            {
                ComponentInvoker query = page.JoinCondition<ComponentInvoker>(true);
                query.IDParam.Value = (int)DbID;
                query.CommentIDParam.Value = EmulatorProviderSelectionType.InsertToolbar(start == DateTime.MinValue ? new DateTime(0L, DateTimeKind.Utc) : start);
                query.ContentsParam.Value = EmulatorProviderSelectionType.InsertToolbar(end);
                query.UpdateNumberParam.Value = -1L;
                query.DeletedParam.Value = 0;
                query.DateParam.Value = 0L;
                using (PageEditor reader = query.SearchStore())
                {
                    while (reader.Read())
                    {
                        changes.Add(new CommentToken
                        {
                            CommentID = reader.GetInt64(0),
                            Contents = reader.IsDBNull(1) ? null : reader.GetString(1),
                            Deleted = reader.IsDBNull(1),
                            Date = EmulatorProviderSelectionType.SearchStore(reader.GetInt64(3))
                        });
                    }
                }
            });
            // Rows come oldest change first; the counter is given back so new changes number on.
            long update = context.Comments.RegisterCommand;
            foreach (CommentToken comment in changes.GroupBy(c => c.CommentID).Select(g => g.Last()).Where(c => !c.Deleted && c.Date >= start && c.Date <= end))
            {
                comment.UpdateNumber = ++update;
                context.Comments.CloneStream(comment);
            }
        }

        /// <summary>
        /// The context's sample sets of [start, end), over the context's whole sample array (so
        /// the one before the range is at Offset - 1).
        /// </summary>
        public ArraySegment<ComponentTree> JoinCondition(ConditionContext context, Hosts hosts, DateTime start, DateTime end)
        {
            ConditionSerializer sampleSets = context.SampleSets;
            ComponentTree[] all = sampleSets.QuoteVector.ToArray();
            int from = sampleSets.TestXmlFile(start);
            int to = sampleSets.TestXmlFile(end);
            from = from < 0 ? ~from : from;
            to = to < 0 ? ~to : to;
            return new ArraySegment<ComponentTree>(all, from, Math.Max(0, to - from));
        }

        /// <summary>
        /// The stored route of that row (ActivatorSerializer: hop and host row per hop), kept in
        /// the context; null when it is not stored.
        /// </summary>
        public RegistryTree CloseOutline(ConditionContext context, Hosts hosts, long routeDbID)
        {
            RegistryTree known = context.Routes.CloneStream(routeDbID);
            if (known != null)
            {
                return known;
            }
            PageManager page = reasonEnabled;
            Dictionary<int, Host> hostRows = LoadHosts(page, hosts);
            var routeHosts = new RouteHosts();
            page.ResolveSolution(connection =>
            {
                ActivatorSerializer query = page.JoinCondition<ActivatorSerializer>(true);
                query.SessionParam.Value = DbID;
                query.RouteIDParam.Value = routeDbID;
                using (PageEditor reader = query.SearchStore())
                {
                    while (reader.Read())
                    {
                        hostRows.TryGetValue(reader.GetInt32(1), out Host host);
                        routeHosts.Set((ushort)reader.GetInt32(0), host);
                    }
                }
            });
            if (routeHosts.Count == 0)
            {
                return null;
            }
            var route = new RegistryTree(routeHosts) { DbID = routeDbID, IsComplete = true };
            context.Routes.SaveFunction(route);
            return route;
        }

        /// <summary>
        /// The count routes most traces point at.
        /// </summary>
        public List<RegistryTree> ResolveSolution(ConditionContext context, Hosts hosts, int count)
        {
            return context.Routes.QuoteForm.OrderByDescending(r => r.RegisterCommand).Take(count).ToList();
        }

        /// <summary>
        /// Route of the last sample set at or before the time, loading the hour before it when
        /// the context has none.
        /// </summary>
        public RegistryTree CloseNode(ConditionContext context, Hosts hosts, DateTime time)
        {
            int index = context.SampleSets.TestXmlFile(time);
            if (index < 0)
            {
                index = ~index - 1;
            }
            if (index < 0)
            {
                DetachConfig(context, hosts, time - TimeSpan.FromHours(1), time.AddTicks(1), 0, -1);
                index = context.SampleSets.TestXmlFile(time);
                index = index < 0 ? ~index - 1 : index;
            }
            return index >= 0 ? context.SampleSets.QuoteVector[index].RegisterCommand : null;
        }

        /// <summary>
        /// True when the context's sample sets reach over [start, end].
        /// </summary>
        public bool JoinOutline(ConditionContext context, DateTime start, DateTime end)
        {
            return context.SampleSets.Count > 0 && context.RegisterCommand <= start && context.IncreaseConnection >= end;
        }

        #endregion
    }
}
