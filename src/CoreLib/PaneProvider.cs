using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Persistence;
using SQLitePCL;

namespace CoreLib
{
    public class PaneProvider : BuilderEventArgs, IDisposable {

        #region Constructor / Destructor

        private PaneProvider(Func<TemplateInvoker.Group> periodFunc, string sessionsFolder, bool useOfflineLogging, Action<Exception> raiseError, Action lockCache = null) {
            _periodFunc = periodFunc;
            _cancelSource = new CancellationTokenSource();
            _reloadCancelSource = new CancellationTokenSource();
            _persistQueue = new ConcurrentQueue<PersistContext>();
            _persistEvent = new ManualResetEventSlim();
            _reloadLock = new Dictionary<string, object>();
            _lockCache = lockCache;

            var eventHandler = new EventHandler(this, raiseError);
            RegisterCommand += eventHandler.OnRaiseError;
            try {
                _masterStorage = TemplateInvoker.DisposeWindow(sessionsFolder, raiseError, eventHandler.OnRolloverWrapperRaiseError, useOfflineLogging, this, lockCache);
                _masterStorage.Database.IncreaseConnection += eventHandler.OnDatabaseWrapperRaiseError;
                LegacyStorage = _masterStorage.LegacyStorage;
            }
            catch (Exception) { throw; }

            // A dedicated long-running thread owns all queued writes. DetachForm only enqueues and
            // signals it.
            Task persistSpool = Task.Factory.StartNew(eventHandler.Persist, TaskCreationOptions.LongRunning);
        }

        #endregion

        #region Static fields & properties

        public const string SampleSetsFolderName = "SampleSets";
        public const string CorruptFileName = "Corrupt";
        public const string DataFileName = "sessions.ppdata";

        //reloaded state
        private static ConcurrentDictionary<string, FunctionSettings> SynchronizationEngine = new ConcurrentDictionary<string, FunctionSettings>();
        private static object _staticLock = new object();

        private static ISQLite3Provider _sqliteProvider = FunctionTable.reasonEnabled;

        private static object linqEvaluator = new object();

        /// <summary>
        /// SQLite result codes mapped to whether the error is passed on to RegisterCommand.
        /// Extended codes such as 261 and 275 must be listed on their own, because lookup uses the
        /// exact value of SqliteErrorCode.
        /// </summary>
        private static Dictionary<int, bool> _sqliteExceptionCodeWhiteList = new Dictionary<int, bool>
            {
                { 5, true },        // SQLITE_BUSY
                { 6, false },       // SQLITE_LOCKED
                { 7, true },        // SQLITE_NOMEM
                { 13, true },       // SQLITE_FULL
                { 15, false },      // SQLITE_PROTOCOL
                { 19, false },      // SQLITE_CONSTRAINT
                { 20, false },      // SQLITE_MISMATCH
                { 261, false },     // SQLITE_BUSY_RECOVERY
                { 275, false },     // SQLITE_CONSTRAINT_CHECK
                { 283, false },     // SQLITE_NOTICE_RECOVER_WAL
                { 1299, false }     // SQLITE_CONSTRAINT_NOTNULL
            };

        public static string __EmulatorFolder;
        public static string categoryEnabled { get => __EmulatorFolder; set => __EmulatorFolder = value; }

        public static Action<Exception> GlobalRaiseError;

        public static string FreeFunction {
            get {
                return Path.Combine(PageInvoker.ProductInfo.AppDataFolder, EditorOptions.RegisterCommand(53243));
            }
        }

        #endregion

        #region Instance fields

        private Action _lockCache;
        private Func<TemplateInvoker.Group> _periodFunc;
        private CancellationTokenSource _cancelSource;
        private CancellationTokenSource _reloadCancelSource;
        private bool _disposed;
        private ConcurrentQueue<PersistContext> _persistQueue;
        private ManualResetEventSlim _persistEvent;
        private Dictionary<string, object> _reloadLock;

        #endregion

        #region Static methods

        /// <summary>
        /// Creates the container under the invariant culture and restores the caller's cultures
        /// afterwards, even when creation fails.
        /// </summary>
        public static PaneProvider TestXmlFile<T>(Func<int> categoryFunc, string sessionsFolder, bool dataFile = false, Action legacy = null, Action<Exception> raiseError = null) where T : SQLitePCL.ISQLite3Provider, new() {
            Func<TemplateInvoker.Group> periodFunc = () => (TemplateInvoker.Group)categoryFunc.Invoke();

            var cultureInfo = Thread.CurrentThread.CurrentUICulture;
            var currentCulture = Thread.CurrentThread.CurrentCulture;
            //we will force a culture that uses period as decimal separator to make parsing logic easier
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            __EmulatorFolder = sessionsFolder;

            var legacyFilePath = Path.Combine(__EmulatorFolder, EditorOptions.RegisterCommand(18586));

            PaneProvider container = null;
            try {
                // specify the SQLite provider before instantiating the container
                _sqliteProvider = new T();

                // instantiate the object
                try {
                    container = new PaneProvider(periodFunc, sessionsFolder, dataFile, raiseError, legacy);
                }
                catch {
                    container?.Dispose();
                    container = null;
                    throw;
                }
                return container;
            }
            finally {
                //restore the configured culture so there isn't global side-effect
                Thread.CurrentThread.CurrentUICulture = cultureInfo;
                Thread.CurrentThread.CurrentCulture = currentCulture;
            }
        }

        public static SqliteConnection AttachView(string connectionString, bool initializeCache = false) {
            // Registers the provider on every call, so each connection uses the one chosen at
            // startup.
            raw.SetProvider(_sqliteProvider);

            SqliteConnection connection;
            var connectionStringBuilder = new SqliteConnectionStringBuilder() { DataSource = connectionString, Cache = SqliteCacheMode.Private };
            if (PluginSite.SearchStore) {
                connection = new SqliteConnection(connectionStringBuilder.ConnectionString);
            }
            else {
                connection = new DiskStream(connectionStringBuilder.ConnectionString);
            }

            // Cache initialisation opens the connection briefly and closes it again. The
            // connection is always returned closed.
            if (initializeCache) {
                connection.Open();
                FunctionSettings.ReduceAssembly(connection);
                FunctionSettings.OrderView(connection);
                FunctionSettings.OrderAssembly(connection);
                FunctionSettings.SortProcess(connection);
                connection.Close();
            }

            return connection;
        }

        /// <summary>
        /// Size in bytes of the legacy sessions file. Returns null when legacy mode is off or the
        /// file does not exist.
        /// </summary>
        public static long? LoadEmulator() {
            if (StoreCollection.useLegacySessionsFile) {
                var legacyFilePath = Path.Combine(__EmulatorFolder, EditorOptions.RegisterCommand(18586));
                if (File.Exists(legacyFilePath)) {
                    var fileInfo = new FileInfo(legacyFilePath);
                    return fileInfo?.Length;
                }
            }
            return null;
        }

        #endregion

        #region Events

        public event DeviceDesigner SelectEmulator;

        public event Action<Exception> RegisterCommand;

        public event MemoryManager ReduceControl;

        public event MemoryManager SearchProcess;

        #endregion

        #region Instance properties

        public static ConcurrentDictionary<string, FunctionSettings> AllocateForm { get => SynchronizationEngine; private set => SynchronizationEngine = value; }
        public static ISQLite3Provider ListRegistry { get => _sqliteProvider; set => _sqliteProvider = value; }

        public static Dictionary<int, bool> SqliteExceptionCodeWhiteList { get => _sqliteExceptionCodeWhiteList; set => _sqliteExceptionCodeWhiteList = value; }

        public GroupSettings LegacyStorage { get; private set; }

        public bool ManualWalCheckpointsEnabled { get; set; } = false;

        public NetworkType MasterStorage { get => _masterStorage; }

        #endregion

        #region Private instance properties

        private TemplateInvoker _masterStorage { get; set; }
        private bool CategoryFilter => _masterStorage.CloseOutline;

        #endregion

        #region Logic

        /// <summary>
        /// Creates a new session file for the current period, registers it in master storage and
        /// caches it by session id. Any failure yields FunctionInvoker.reasonEnabled instead of an
        /// exception.
        /// </summary>
        public PackageService QuoteForm(string sessionId, string originalTarget, string magnetoId = "", string sentinelId = "", long hubSentinelId = 0L, long hubSessionId = 0L, CollectorMode collectorMode = CollectorMode.Local, bool lastUserData = false) {
            var utcNow = DateTime.UtcNow;
            try {
                string filePath = DetachTreeNode(originalTarget, sessionId, utcNow, false);
                string directoryName = new DirectoryInfo(Path.GetDirectoryName(filePath)).Name;
                string fileName = Path.GetFileName(filePath);
                PageManager page = _masterStorage.ListRegistry(DisableFunction(utcNow), directoryName, fileName, sessionId, true);
                var sessionInfo = new FunctionSettings(this, RegisterCommand, page, _masterStorage) {
                    SessionID = sessionId,
                    OriginalTarget = originalTarget,
                    SentinelID = sentinelId,
                    HubSentinelID = hubSentinelId,
                    MagnetoID = magnetoId,
                    CollectorMode = collectorMode,
                    HubSessionID = hubSessionId
                };
                long sessionDbId = _masterStorage.TestXmlFile(sessionInfo);
                _masterStorage.RebuildBuilder(new SessionFile {
                    yh = sessionId,
                    yg = sessionDbId,
                    reasonEnabled = new List<PageManager> { page }
                }, true);
                // A new session replaces any cached entry under the same id.
                PaneProvider.AllocateForm.AddOrUpdate(sessionId, sessionInfo, (_, __) => sessionInfo);
                return sessionInfo;
            }
            catch (Exception) {
                return FunctionInvoker.reasonEnabled;
            }
        }

        /// <summary>
        /// File names are built from the target with dots turned into underscores and cut to 40
        /// characters. A session id that parses as a Guid is reformatted first.
        /// </summary>
        public string DetachTreeNode(string originalTarget, string sessionId, DateTime currentTimestamp, bool option = false) {
            string id = sessionId;
            Guid guid;
            if (Guid.TryParse(sessionId, out guid)) {
                id = ClientOptions.RegisterCommand(guid);
            }
            string name = Utils.XmlFileSelectionType.IncreaseConnection(originalTarget.Replace('.', '_'), '_');
            if (name.Length > 40) {
                name = name.Substring(0, 40);
            }
            string subDir;
            string directory = DetachActivator(currentTimestamp, out subDir, true);
            string fileName = string.Format(EditorOptions.RegisterCommand(53258), name, id, subDir);
            fileName = Utils.XmlFileSelectionType.IncreaseConnection(fileName, '_');
            return Path.Combine(directory, fileName);
        }

        public string ReplaceNode(string id) {
            MasterStorage.ReplaceNode(id);
            LegacyStorage?.IncreaseConnection(id);
            SearchProcess?.Invoke(id);
            return id;
        }

        public void Dispose() {
            RebuildBuilder(true);
            GC.SuppressFinalize(this);
        }

        public void CloseOutline(bool removeFilter) {
            LegacyStorage?.ShowIcon(removeFilter);
        }

        public ISessionSnapshot[] ShowIcon() {
            return MasterStorage.SaveFunction();
        }

        public ISessionSnapshot CloseNode(string id) {
            return MasterStorage.JoinCondition(id);
        }

        public void DetachConfig(out DateTime firstSeen, out DateTime lastSeen, string clientId) {
            MasterStorage.SearchProcess(out firstSeen, out lastSeen, clientId);
        }

        public ISessionSnapshot[] SaveFunction(string clientId) {
            return MasterStorage.ShowIcon(clientId);
        }

        public long InsertToolbar(string id) {
            return MasterStorage.ReduceControl(id);
        }

        public string DetachActivator(DateTime currentTimestamp, out string subDir, bool toRootAligned = true) {
            var period = ReplaceAssistant();
            return PublishImage(currentTimestamp, period, out subDir, toRootAligned, WindowLoader.reasonEnabled);
        }

        public static string PublishImage(DateTime currentTimestamp, TemplateInvoker.Group period, out string subDir, bool toRootAligned = true, string sessionsFolder = null) {
            var subDirSB = new StringBuilder(string.Format(EditorOptions.RegisterCommand(24089), currentTimestamp.Year));
            Calendar calendar = DateTimeFormatInfo.CurrentInfo.Calendar;

            // Builds the folder path for a period as year, then month, week or day, then the hour,
            // then the 5-minute slot. Later parts depend on the enum order of Group, because >=
            // comparisons include every finer period.
            if (period == TemplateInvoker.Group.previousAddress) {
                subDirSB.AppendFormat(EditorOptions.RegisterCommand(53301), currentTimestamp.ToString(EditorOptions.RegisterCommand(53310)));
            }
            else if (period == TemplateInvoker.Group.dataMap) {
                // Week numbers start at 1, with Sunday as the first day and the week containing
                // January 1 as week 1. They follow the current culture's calendar.
                int weekNumber = calendar.GetWeekOfYear(currentTimestamp, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
                subDirSB.AppendFormat(EditorOptions.RegisterCommand(53315), weekNumber);
            }
            else if (period >= TemplateInvoker.Group.categoryEnabled) {
                subDirSB.AppendFormat(EditorOptions.RegisterCommand(53326), currentTimestamp.ToString(EditorOptions.RegisterCommand(53310)), currentTimestamp.ToString(EditorOptions.RegisterCommand(53343)));
            }

            // Every period at hour granularity or finer adds the hour segment, so a 5-minute
            // folder also sits under its hour.
            if (period >= TemplateInvoker.Group.lockCache) {
                subDirSB.AppendFormat(EditorOptions.RegisterCommand(53301), currentTimestamp.ToString(EditorOptions.RegisterCommand(3616)));
            }

            if (period == TemplateInvoker.Group.queryCollection) {
                int min = currentTimestamp.Minute;
                // Rounds the minute down to a multiple of 5. For example, 37 becomes 35 and 40
                // stays 40.
                while ((min % 5) > 0) {
                    --min;
                    if (min == -1) min = 59;
                }
                subDirSB.AppendFormat(EditorOptions.RegisterCommand(53348), min);
            }
            subDir = subDirSB.ToString().Trim();

            var result = Path.Combine(sessionsFolder ?? PaneProvider.__EmulatorFolder, EditorOptions.RegisterCommand(11311), subDirSB.ToString() ?? "");
            // Only when toRootAligned is true is the folder created on disk. Otherwise the path is
            // returned as is.
            if (toRootAligned) {
                if (!Directory.Exists(result)) {
                    var di = Directory.CreateDirectory(result);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the inclusive time span of the period that contains currentTimestamp. The end is
        /// 1 ms before the next period starts. For example, an hour period at 14:37 gives
        /// 14:00:00.000 to 14:59:59.999. For an unknown period the span is the whole DateTime
        /// range.
        /// </summary>
        public static DateTimeRange QuoteVector(DateTime currentTimestamp, TemplateInvoker.Group period) {
            DateTime responseCapture = DateTime.MinValue,
                        responseRelease = DateTime.MaxValue;
            switch (period) {
                case TemplateInvoker.Group.reasonEnabled:
                    responseCapture = new DateTime(currentTimestamp.Year, 1, 1);
                    responseRelease = responseCapture.AddYears(1).AddMilliseconds(-1);
                    break;
                case TemplateInvoker.Group.previousAddress:
                    responseCapture = new DateTime(currentTimestamp.Year, currentTimestamp.Month, 1);
                    responseRelease = responseCapture.AddMonths(1).AddMilliseconds(-1);
                    break;
                case TemplateInvoker.Group.dataMap:
                    var weekRange = DateTimeRange.GetWeekRange(currentTimestamp);
                    responseCapture = weekRange.Start;
                    responseRelease = weekRange.End;
                    break;
                case TemplateInvoker.Group.categoryEnabled:
                    responseCapture = new DateTime(currentTimestamp.Year, currentTimestamp.Month, currentTimestamp.Day);
                    responseRelease = responseCapture.AddDays(1).AddMilliseconds(-1);
                    break;
                case TemplateInvoker.Group.lockCache:
                    responseCapture = new DateTime(currentTimestamp.Year, currentTimestamp.Month, currentTimestamp.Day, currentTimestamp.Hour, 0, 0);
                    responseRelease = responseCapture.AddHours(1).AddMilliseconds(-1);
                    break;
                // 5-minute slot: a timestamp at 14:37 gives 14:35:00.000 to 14:39:59.999.
                case TemplateInvoker.Group.queryCollection:
                    var min = currentTimestamp.Minute;
                    while ((min % 5) > 0) {
                        --min;
                        if (min == -1) min = 59;
                    }
                    responseCapture = new DateTime(currentTimestamp.Year, currentTimestamp.Month, currentTimestamp.Day, currentTimestamp.Hour, min, 0);
                    responseRelease = responseCapture.AddMinutes(5).AddMilliseconds(-1);
                    break;
                default:
                    break;
            }
            return new DateTimeRange(responseCapture, responseRelease);
        }

        public DateTimeRange DisableFunction(long ticks) {
            return DisableFunction(Utils.EmulatorProviderSelectionType.SearchStore(ticks));
        }

        public DateTimeRange DisableFunction(DateTime currentTimestamp) {
            return QuoteVector(currentTimestamp, this._periodFunc());
        }

        public ContextScope CloneStream(string id) {
            var dataStore = _masterStorage;
            if (dataStore == null) {
                return null;
            }
            return dataStore.DisconnectCondition(id);
        }

        public ISessionSyncState[] SearchStore(string id) {
            var dataStore = _masterStorage;
            if (dataStore == null) {
                return null;
            }
            return (dataStore.InsertToolbar(id));
        }

        public string ResolveSolution(string id) {
            var dataStore = _masterStorage;
            if (dataStore == null) {
                return null;
            }
            var (_, filePath) = dataStore.SearchStore(id);
            return filePath;
        }

        public bool DisconnectCondition() {
            var dataStore = _masterStorage;
            return (dataStore == null) ? default : dataStore.ProcessResource();
        }

        /// <summary>
        /// Listeners see the full id list before any of those sessions is reloaded.
        /// </summary>
        public void ProcessResource(int count) {
            var idsToReload = this._masterStorage.SortProcess(count);
            SelectEmulator?.Invoke(idsToReload);
            foreach (var id in idsToReload) {
                ReplaceNode(id);
            }
        }

        public string[] JoinCondition() {
            return MasterStorage.CloneStream();
        }

        /// <summary>
        /// Reopens an existing session. Failures, including a session that cannot be found or
        /// created, return FunctionInvoker.reasonEnabled rather than throw.
        /// </summary>
        public PackageService IncreaseConnection(string sessionID, bool createNotFound) {
            try {
                var page = this._masterStorage.DisableFunction(sessionID);
                var utcNow = DateTime.UtcNow;
                var (size, tmpPath) = MasterStorage.SearchStore(sessionID);

                if (page == null) {
                    return FunctionInvoker.reasonEnabled;
                }

                this._masterStorage.RebuildBuilder(new SessionFile {
                    yh = sessionID,
                    yg = size,
                    reasonEnabled = new List<PageManager> { page }
                }, false);

                var sessionInfo = new FunctionSettings(this, RegisterCommand, page, this._masterStorage);
                // When ConnectActivator fails, the session is kept out of the cache and the catch
                // below returns the fallback.
                if (!sessionInfo.ConnectActivator(sessionID, createNotFound))
                {
                    throw new Exception(GroupManager.RegisterCommand(EditorOptions.RegisterCommand(53363), sessionID, EditorOptions.RegisterCommand(53380)));
                }
                PaneProvider.AllocateForm.AddOrUpdate(sessionID, sessionInfo, (_, __) => sessionInfo);

                return sessionInfo;
            }
            catch (Exception) {
                return FunctionInvoker.reasonEnabled;
            }
        }

        /// <summary>
        /// Producer side of the persist loop. Set must follow Enqueue, so the loop cannot wake,
        /// find the queue empty, and then miss this item.
        /// </summary>
        public void DetachForm(OutlineProvider persistAction, string sessionID, long session_id) {
            this._persistQueue.Enqueue(new PersistContext {
                PersistTraceAction = persistAction,
                SessionID = sessionID,
                TimeStamp = session_id
            });
            this._persistEvent.Set();
        }

        internal TemplateInvoker.Group ReplaceAssistant() {
            return this._periodFunc();
        }

        /// <summary>
        /// Order matters here. Reloads are cancelled first, so the persist loop exits after its
        /// current pass. Sessions are released before storage is disposed. The persist event is set
        /// so that a waiting loop wakes up and sees the cancellation. A repeated call does nothing.
        /// </summary>
        protected virtual void RebuildBuilder(bool disposing) {

            if (_disposed) {
                return;
            }

            if (disposing) {
                _reloadCancelSource.Cancel();
                foreach (var kv in AllocateForm) {
                    kv.Value.ResolveWindow();
                }
                AllocateForm.Clear();
                _cancelSource.Cancel();
                _persistEvent.Set();

                _masterStorage?.Dispose();
                _masterStorage = AddinDesigner.reasonEnabled;
            }
            _disposed = true;
        }

        /// <summary>
        /// Routes a storage error by page kind. For previousAddress pages the error is always
        /// raised. For the others it is raised only when its SQLite code is listed with true. An
        /// exception that is not a SQLite error triggers no recovery and is not raised here.
        /// </summary>
        private void ShowToolbox(PageManager sessionInfo, Exception ex) {
            if (sessionInfo.QuoteForm == DomainStream.previousAddress) {
                RegisterCommand?.Invoke(ex);
                return;
            }

            bool foundInWhitelist = false, whitelinedValue = false;
            SqliteException sqlite = LineSet.RegisterCommand(ex);
            if (sqlite != null) {
                // foundInWhitelist ends up true only when the SQLite error code is absent from the
                // table. whitelinedValue stays false unless the code is listed, so the listed
                // value alone decides whether the error is re-raised at the end.
                foundInWhitelist = !SqliteExceptionCodeWhiteList.TryGetValue(sqlite.SqliteErrorCode, out whitelinedValue);
                // For this page kind, the move-aside recovery below never runs, whatever the error
                // code.
                if (sessionInfo.SearchStore) {
                    foundInWhitelist = false;
                }
            }

            // Session pages are recovered one at a time. Database-level failures instead clear out
            // the whole data-file set.
            if (sessionInfo.QuoteForm == DomainStream.reasonEnabled) {
                if (foundInWhitelist) JoinOutline(sessionInfo);
            }
            else if (sessionInfo.QuoteForm == DomainStream.dataMap) {
                if (foundInWhitelist) ProcessAspect();
            }

            // A code listed with false is swallowed silently. An unlisted code, or an error that
            // is not a SQLite error, is never raised from here either.
            if (whitelinedValue) {
                RegisterCommand?.Invoke(ex);
            }
        }

        /// <summary>
        /// Database-level recovery. The exact data file is moved into the recovery folder and its
        /// companion files are deleted. The folder is then re-initialised.
        /// </summary>
        private void ProcessAspect() {
            List<FileSystemInfo> in_upgradeFiles = new DirectoryInfo(__EmulatorFolder).GetFileSystemInfos()
                                                                   .Where(o => o.Name.Contains(TemplateInvoker.yj))
                                                                   .ToList();

            if (!Directory.Exists(PaneProvider.FreeFunction)) {
                var di = Directory.CreateDirectory(PaneProvider.FreeFunction);
            }

            foreach (var fileinfo in in_upgradeFiles) {
                // Only the file with exactly this name is kept. Other names that merely contain it
                // are deleted.
                if (fileinfo.Name.Equals(TemplateInvoker.yj)) {
                    File.Delete(Path.Combine(PaneProvider.FreeFunction, TemplateInvoker.yj));
                    File.Move(Path.Combine(__EmulatorFolder, TemplateInvoker.yj), Path.Combine(PaneProvider.FreeFunction, TemplateInvoker.yj));
                }
                else {
                    File.Delete(fileinfo.FullName);
                }
            }

            TemplateInvoker.DetachConfig(__EmulatorFolder);
        }

        /// <summary>
        /// Session-level recovery. Copies the session's files into the recovery folder and deletes
        /// the originals. A session whose page starts before the current period becomes a read-only
        /// replica instead of being reused.
        /// </summary>
        private void JoinOutline(PageManager value) {
            string valueName = Path.GetFileNameWithoutExtension(value.FileName);
            string dirName = Path.GetDirectoryName(value.SaveFunction);

            if (!Directory.Exists(PaneProvider.FreeFunction)) {
                var di = Directory.CreateDirectory(PaneProvider.FreeFunction);
            }

            // The snapshot is released before the files are copied and deleted. This keeps the
            // files from staying in use.
            using (PageManager.NetworkStack snapshot = value.DisconnectCondition()) {
                snapshot.SearchStore(false);
                if (Directory.Exists(dirName)) {
                    var files = Directory.GetFiles(dirName, BitmapQueue.RegisterCommand(valueName, EditorOptions.RegisterCommand(53401)));
                    if (files.Any()) {
                        try {
                            Utils.OutlineSiteSelectionType.IncreaseConnection<string>(files, filePath => File.Copy(filePath, Path.Combine(PaneProvider.FreeFunction, Path.GetFileName(filePath)), true));
                            Utils.OutlineSiteSelectionType.IncreaseConnection<string>(files, filePath => ToolboxToken.ShowIcon(filePath, true));
                        }
                        catch (Exception) {
                            // Copy or delete failures are reported as one generic error. The
                            // original exception is not kept.
                            throw new Exception(EditorOptions.RegisterCommand(53406));
                        }
                    }
                }
            }

            DateTimeRange sessionScope = DisableFunction(DateTime.UtcNow);
            using (PageManager.NetworkStack clone = value.CloneStream()) {
                if (MethodService.RegisterCommand(clone.ShowIcon, sessionScope.Start)) {
                    // this logic converts the currently active session into read_only replica
                    var readOnlySession = this._masterStorage.JoinOutline(value.SessionID, DateTime.MinValue, DateTime.MaxValue, false).LastOrDefault(o => ResourceTable.RegisterCommand(o.DisconnectCondition().QuoteForm, clone.QuoteForm));
                    if (readOnlySession != null) {
                        // If a matching read-only copy already exists, it is reopened and no new
                        // page is created.
                        value = this._masterStorage.FreeFunction(value.SessionID, readOnlySession.SaveFunction, false, clone.QuoteForm, false);
                        if (AllocateForm.TryGetValue(value.SessionID, out FunctionSettings replicaOwner)) replicaOwner.reasonEnabled = value;
                        return;
                    }
                    value = new PageManager(value.FileName, value.ShowIcon, true, DomainStream.reasonEnabled, value.SessionID);
                    if (AllocateForm.TryGetValue(value.SessionID, out FunctionSettings pageOwner)) pageOwner.reasonEnabled = value;
                }
            }
        }

        /// <summary>
        /// Imports an external session database. Its metadata gets a new session id in master
        /// storage, then the whole file is copied into a new page with the SQLite backup API.
        /// </summary>
        public PageManager DisposeWindow(string filePath, out string sessionId, out string label, out DateTimeRange sessionScope) {
            var sourceDsb = new SqliteConnectionStringBuilder() { DataSource = filePath };
            var srcConnection = new SqliteConnection(sourceDsb.ConnectionString);
            srcConnection.Open();

            var newSessionId = ClientOptions.RegisterCommand(Guid.NewGuid());
            sessionId = newSessionId;
            label = string.Empty;
            long swai = 0;
            long logged_at = 0;
            ContextScope upgradeIcon = ToolbarService.reasonEnabled;
            using (var command = srcConnection.CreateCommand()) {
                command.CommandText = EditorOptions.RegisterCommand(53523);
                var dropped = command.ExecuteNonQuery();
                command.CommandText = EditorOptions.RegisterCommand(53630);
                using (var r = command.ExecuteReader()) {
                    if (r.Read()) {
                        upgradeIcon = _masterStorage.ReduceIcon(r);
                    }
                }

                command.CommandText = EditorOptions.RegisterCommand(54872);
                using (var r = command.ExecuteReader()) {
                    if (r.Read()) {
                        logged_at = r.GetInt64(0);
                        swai = r.GetInt64(1);
                    }
                }
            }

            DateTimeRange currentScope = DisableFunction(DateTime.UtcNow);
            DateTime upgradeUtcFirst = Utils.EmulatorProviderSelectionType.SearchStore(logged_at);
            DateTime upgradeUtcLast = Utils.EmulatorProviderSelectionType.SearchStore(swai);
            sessionScope = new DateTimeRange(upgradeUtcFirst, upgradeUtcLast);
            var optimalSessionId = -1L;
            // If the imported data lies wholly inside the current period, the page takes the full
            // period bounds. sessionScope still reports the data's own range.
            if (currentScope.Contains(new DateTimeRange(upgradeUtcFirst, upgradeUtcLast))) {
                upgradeUtcFirst = currentScope.Start;
                upgradeUtcLast = currentScope.End;
            }

            // Metadata copy errors are reported but do not stop the import. optimalSessionId then
            // stays at -1.
            try {
                _masterStorage.Database.ResolveSolution(connection => {
                    using (var command = connection.CreateCommand()) {
                        command.CommandText = GroupManager.RegisterCommand(EditorOptions.RegisterCommand(22722), filePath, EditorOptions.RegisterCommand(22757));
                        command.ExecuteNonQuery();

                        command.CommandText = EditorOptions.RegisterCommand(122443);
                        var copiedRows = command.ExecuteNonQuery();
                        command.Parameters.Clear();

                        // copy session
                        optimalSessionId = AspectTable.RegisterCommand(connection);
                        command.CommandText = EditorOptions.RegisterCommand(122514);
                        command.Parameters.AddWithValue(EditorOptions.RegisterCommand(25221), 0);
                        command.Parameters.AddWithValue(EditorOptions.RegisterCommand(51791), (int)upgradeIcon.PersistenceMode);
                        var dnsModeParam = command.Parameters.AddWithValue(EditorOptions.RegisterCommand(51444), (int)upgradeIcon.DynamicDnsMode);
                        var targetParam = command.Parameters.AddWithValue(EditorOptions.RegisterCommand(123246), upgradeIcon.OriginalTarget);
                        var sessionDesc = command.Parameters.AddWithValue(EditorOptions.RegisterCommand(15673), newSessionId);
                        var sessionIdParam = command.Parameters.AddWithValue(EditorOptions.RegisterCommand(51475), optimalSessionId);
                        copiedRows = command.ExecuteNonQuery();
                        command.Parameters.Clear();

                        if (!string.IsNullOrEmpty(upgradeIcon.SentinelID)) {
                            command.CommandText = EditorOptions.RegisterCommand(123423);
                            var sentinelParam = command.Parameters.AddWithValue(EditorOptions.RegisterCommand(123546), upgradeIcon.SentinelID);
                            var sessionIdParam1 = command.Parameters.AddWithValue(EditorOptions.RegisterCommand(51475), optimalSessionId);
                            copiedRows = command.ExecuteNonQuery();
                            command.Parameters.Clear();
                        }

                        if (upgradeIcon.HubSentinelID != 0L) {
                            command.CommandText = EditorOptions.RegisterCommand(123569);
                            var hubSentinelParam = command.Parameters.AddWithValue(EditorOptions.RegisterCommand(123705), upgradeIcon.HubSentinelID);
                            var sessionIdParam1 = command.Parameters.AddWithValue(EditorOptions.RegisterCommand(51475), optimalSessionId);
                            copiedRows = command.ExecuteNonQuery();
                            command.Parameters.Clear();
                        }

                        if (upgradeIcon.HubSessionID != 0L) {
                            command.CommandText = EditorOptions.RegisterCommand(123734);
                            command.Parameters.AddWithValue(EditorOptions.RegisterCommand(123866), upgradeIcon.HubSessionID);
                            var sessionIdParam1 = command.Parameters.AddWithValue(EditorOptions.RegisterCommand(51475), optimalSessionId);
                            copiedRows = command.ExecuteNonQuery();
                            command.Parameters.Clear();
                        }

                        command.CommandText = EditorOptions.RegisterCommand(24003);
                        copiedRows = command.ExecuteNonQuery();
                    }
                });
            }
            catch (Exception ex) {
                RegisterCommand?.Invoke(ex);
            }

            label = upgradeIcon.TargetDescription;

            var sessionInfo = new PageManager(Path.GetFileName(filePath) ?? "", EditorOptions.RegisterCommand(11298), false, DomainStream.reasonEnabled, sessionId) { SessionDbID = optimalSessionId };

            using (var clone = sessionInfo.CloneStream()) {
                clone.ShowIcon = upgradeUtcLast;
                clone.QuoteForm = upgradeUtcFirst;
            }

            _masterStorage.RebuildBuilder(new SessionFile {
                yh = sessionId,
                yg = optimalSessionId,
                reasonEnabled = new List<PageManager> { sessionInfo }
            }, true);

            sessionInfo.ResolveSolution(newConnection => {
                var backup = raw.sqlite3_backup_init(newConnection.Handle, EditorOptions.RegisterCommand(145646), srcConnection.Handle, EditorOptions.RegisterCommand(145646));
                // A step count of -1 copies every page in one step. Any result other than DONE
                // aborts the import.
                if (raw.sqlite3_backup_step(backup, -1) != raw.SQLITE_DONE) {
                    throw new Exception(EditorOptions.RegisterCommand(151870));
                }
                var finishResult = raw.sqlite3_backup_finish(backup);

                // Session ids in the copied data are rewritten inside one transaction, so the page
                // never holds a mix of old and new ids.
                using (var transaction = newConnection.BeginTransaction()) {
                    using (var command = newConnection.CreateCommand()) {
                        command.CommandText = string.Format(EditorOptions.RegisterCommand(151931), optimalSessionId, newSessionId);
                        var updatedRows = command.ExecuteNonQuery();
                        command.CommandText = string.Format(EditorOptions.RegisterCommand(152028), optimalSessionId);
                        command.ExecuteNonQuery();
                        command.CommandText = string.Format(EditorOptions.RegisterCommand(152129), optimalSessionId);
                        command.ExecuteNonQuery();
                        command.CommandText = GroupManager.RegisterCommand(EditorOptions.RegisterCommand(152202), newSessionId, EditorOptions.RegisterCommand(152287));
                        updatedRows = command.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            });
            srcConnection.Close();
            return sessionInfo;
        }

        /// <summary>
        /// Returns the page that covers forcedTicks for this file. A page is created or reloaded
        /// when the current one is missing or flagged. A lock object per path keeps reloads of the
        /// same file from running concurrently.
        /// </summary>
        public PageManager ResolveWindow(string filePath, long forcedTicks) {
            object pathLock;
            lock (_reloadLock) {
                if (!_reloadLock.TryGetValue(filePath, out pathLock)) {
                    pathLock = new object();
                    _reloadLock.Add(filePath, pathLock);
                }
            }
            lock (pathLock) {
                var scopeEvent = Utils.EmulatorProviderSelectionType.SearchStore(forcedTicks);
                DateTimeRange scope = DisableFunction(scopeEvent);
                var pageInfo = this._masterStorage.ProcessAspect(filePath, scope);
                if (pageInfo != null && !pageInfo.InsertToolbar) {
                    //it's fine, there is a page, and it covers required date range
                }
                else {
                    // Try to find it in the directory scope first, try to load meta from in other scopes later.
                    PageManager inner = this._masterStorage.DisableFunction(filePath);
                    if (inner == null) {
                        throw new Exception(EditorOptions.RegisterCommand(55014));
                    }
                    FunctionSettings candidate = ToolboxManager.reasonEnabled;
                    if (AllocateForm.TryGetValue(filePath, out candidate)) {
                        candidate?.SearchNetwork(new List<PageManager> { inner });
                    }

                    // Unflagged pages are reopened starting at the requested time. Flagged ones
                    // are reloaded from legacy storage for the scope and then looked up again.
                    if (!inner.InsertToolbar) {
                        pageInfo = this._masterStorage.FreeFunction(filePath, inner.SaveFunction, false, Utils.EmulatorProviderSelectionType.SearchStore(forcedTicks), true);
                    }
                    else {
                        this._masterStorage.LegacyStorage.RegisterCommand(filePath, scope);
                        pageInfo = this._masterStorage.ProcessAspect(filePath, scope);
                    }

                    // The cached session is pointed at the page just resolved, so later writes go
                    // to the same file.
                    if (candidate != null) {
                        candidate.reasonEnabled = pageInfo;
                    }
                }

                return pageInfo;
            }
        }

        private void SplitEditor() {
            Utils.DialogTreeSelectionType.RegisterCommand(EditorOptions.RegisterCommand(55083));

            var replayOperation = _lockCache;
            if (replayOperation != null) {
                replayOperation();
            }

            var currentlyPersisted = new List<PersistContext>();

            var handle = new AutoResetEvent(false);

            // Background persist loop. It runs until reload cancellation is seen after a pass. An
            // exception in one pass is reported, and the loop then keeps going.
            while (true) {
                try {
                    // Reset comes right after Wait and before the queue is drained. A Set that
                    // arrives during draining or writing therefore stays signalled for the next
                    // pass, and no work is left stranded.
                    this._persistEvent.Wait();
                    this._persistEvent.Reset();

                    PersistContext element;
                    // Drains everything queued so far so that it can be written as one batch.
                    // Items enqueued after this point wait for the next pass.
                    while (this._persistQueue.TryDequeue(out element)) {
                        currentlyPersisted.Add(element);
                    }

                    var replayIds = new List<string>();
                    // Grouping by session keeps each session's writes together. Sorting by
                    // TimeStamp applies them in the order they were logged.
                    IEnumerable<IGrouping<string, PersistContext>> forms = currentlyPersisted.GroupBy(o => o.SessionID);

                    FunctionSettings __sessionInfo = ToolboxManager.reasonEnabled;
                    foreach (IGrouping<string, PersistContext> groupedByLogFile in forms) {
                        string loggerId = groupedByLogFile.First().SessionID;
                        // The session lookup is skipped when consecutive groups share the cached
                        // session.
                        if (!__sessionInfo?.SessionID.Equals(loggerId) ?? true) {
                            var __ = AllocateForm.TryGetValue(loggerId, out __sessionInfo);
                        }

                        var memberByLogFile = new Dictionary<PageManager, List<Action<PageManager>>>();
                        foreach (var persistedOperation in groupedByLogFile.OrderBy(e => e.TimeStamp)) {
                            // Each operation is resolved to the page that covers its own
                            // timestamp. One session's batch can therefore span several period
                            // files.
                            var sessionInfo = ResolveWindow(persistedOperation.SessionID, persistedOperation.TimeStamp);

                            var toExecute = persistedOperation.PersistTraceAction.Invoke(persistedOperation.SessionID);

                            if (!memberByLogFile.ContainsKey(sessionInfo)) {
                                memberByLogFile.Add(sessionInfo, new List<Action<PageManager>>() { toExecute });
                            }
                            else {
                                memberByLogFile[sessionInfo].Add(toExecute);
                            }

                            if (persistedOperation.NewlyPersisted) {
                                replayIds.Add(persistedOperation.SessionID);
                            }
                        }

                        // All actions for one page run inside a single transaction. If one action
                        // throws, that page's batch is not committed, and the error reaches the
                        // outer catch.
                        foreach (var memberToExecute in memberByLogFile.Keys) {
                            var actions = memberByLogFile[memberToExecute];
                            memberToExecute.ResolveSolution(newConnection => {
                                using (var transaction = newConnection.BeginTransaction()) {
                                    foreach (var action in actions) {
                                        action(memberToExecute);
                                    }

                                    transaction.Commit();
                                }
                            });
                        }

                        __sessionInfo?.DisconnectQueue();

                        foreach (var id in replayIds) {
                            try {
                                ReduceControl(id);
                            }
                            catch (Exception ex) {
                                RegisterCommand(ex);
                            }
                        }
                    }

                    // Cleared after a full pass. If a pass throws first, its items are dropped
                    // in the catch below after the error is reported.
                    currentlyPersisted.Clear();

                    // Cancellation is checked only after the current batch is written, so queued
                    // work is flushed before the loop exits.
                    if (_reloadCancelSource.IsCancellationRequested) {
                        break;
                    }

                    // A fixed pause of about 350 ms between passes. Writes arriving in that window
                    // are coalesced into one batch. The handle is never signalled, so every wait
                    // runs the full time.
                    var signaled = handle.WaitOne(TimeSpan.FromMilliseconds(350.0));
                }
                catch (Exception ex) {
                    RegisterCommand(ex);
                    currentlyPersisted.Clear();
                    if (_reloadCancelSource.IsCancellationRequested) {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Moves a corrupt file into the recovery folder under a time-stamped name. It then reports
        /// the move through RegisterCommand. The exception is thrown only to reach that catch, and
        /// never leaves this method.
        /// </summary>
        public void TestStub(string location) {
            try {
                if (!Directory.Exists(PaneProvider.FreeFunction)) {
                    var di = Directory.CreateDirectory(PaneProvider.FreeFunction);
                }
                var info = new FileInfo(location);
                var destination = Path.Combine(PaneProvider.FreeFunction, FileLoader.RegisterCommand(info.Name, EditorOptions.RegisterCommand(55180), DateTime.Now.ToString(EditorOptions.RegisterCommand(55183)), EditorOptions.RegisterCommand(3678)));
                File.Move(info.FullName, destination);
                throw new Exception(GroupManager.RegisterCommand(EditorOptions.RegisterCommand(55222), info.Name, EditorOptions.RegisterCommand(55285)));
            }
            catch (Exception ex) {
                RegisterCommand?.Invoke(ex);
            }
        }

        #endregion

        internal class PersistContext {
            public bool NewlyPersisted { get; set; }
            public OutlineProvider PersistTraceAction { get; set; }
            public string SessionID { get; set; }
            public long TimeStamp { get; set; }
        }

        #region Event Handlers

        /// <summary>
        /// Forwards storage events to the container. Runs the persist loop, and a cancellation
        /// exception there ends the loop without an error.
        /// </summary>
        private sealed class EventHandler {
            public EventHandler(PaneProvider container, Action<Exception> raiseError) {
                _container = container;
                _raiseError = raiseError;
            }
            private PaneProvider _container { get; }
            private Action<Exception> _raiseError { get; }

            public void OnRaiseError(Exception ex) {
                this._raiseError?.Invoke(ex);
            }

            public void OnRolloverWrapperRaiseError(PageManager sessionInfo, Exception ex) {
                _container.ShowToolbox(sessionInfo, ex);
            }

            public void OnDatabaseWrapperRaiseError(Exception ex) {
                _container.ShowToolbox(_container._masterStorage.Database, ex);
            }

            public void Persist() {
                try {
                    _container.SplitEditor();
                }
                catch (OperationCanceledException) {
                    // for graceful shutdown
                }
            }

        }
        #endregion
    }
}
