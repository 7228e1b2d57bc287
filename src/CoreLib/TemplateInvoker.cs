using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Data.Sqlite;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Persistence;
using SQLitePCL;
using Utils;

namespace CoreLib
{
    /// <summary>
    /// Master storage: the master data file (sessions.ppdata) in the sessions folder, the pool of
    /// session files (DialogStack) it lists, the alert config store and the squad store in the
    /// same file. Master rows are read and written through the query classes, whose SQL is hidden.
    /// </summary>
    public partial class TemplateInvoker : NetworkType
    {
        /// <summary>
        /// Period of one session file; later members are finer, PaneProvider compares with >=.
        /// </summary>
        public enum Group
        {
            reasonEnabled,
            previousAddress,
            dataMap,
            categoryEnabled,
            lockCache,
            queryCollection
        }

        public static string yj
        {
            get { return PaneProvider.DataFileName; }
        }

        private readonly CancellationTokenSource _poolCancel = new CancellationTokenSource();
        private readonly PaneProvider _container;
        private DialogStack _pool;
        private PageManager _database;
        private bool _offlineLogging;
        private bool _disposed;

        private TemplateInvoker(PageManager database, bool offlineLogging, Action<PageManager, Exception> rolloverError, PaneProvider container)
        {
            _database = database;
            _offlineLogging = offlineLogging;
            _container = container;
            _pool = new DialogStack(database, null, _poolCancel.Token, rolloverError);
            AlertConfigStorage = new AlertStorage(database, RaiseError);
            SquadStorage = new SquadStore(database);
        }

        public event Action<Exception> RegisterCommand;

        public PluginManager AlertConfigStorage { get; private set; }

        public FunctionStack SquadStorage { get; private set; }

        public PageManager Database
        {
            get { return _database; }
        }

        /// <summary>
        /// Legacy single-file session store; no implementation of GroupSettings exists, so it
        /// stays null and PaneProvider's null checks skip it.
        /// </summary>
        public GroupSettings LegacyStorage { get; private set; }

        public bool CloseOutline
        {
            get { return _offlineLogging; }
        }

        private void RaiseError(Exception ex)
        {
            RegisterCommand?.Invoke(ex);
        }

        /// <summary>
        /// Opens the master data file of the sessions folder and loads the pool from it. A file
        /// SQLite finds corrupt (or not a database) is moved to the recovery folder and a new one
        /// is started.
        /// </summary>
        public static TemplateInvoker DisposeWindow(string sessionsFolder, Action<Exception> raiseError, Action<PageManager, Exception> rolloverError, bool useOfflineLogging, PaneProvider container, Action lockCache)
        {
            if (!Directory.Exists(sessionsFolder))
            {
                Directory.CreateDirectory(sessionsFolder);
            }
            string path = Path.Combine(sessionsFolder, yj);
            try
            {
                if (File.Exists(path))
                {
                    // Reading the schema version makes SQLite look at the file before any query.
                    using (SqliteConnection probe = PaneProvider.AttachView(path, false))
                    using (SqliteCommand command = probe.CreateCommand())
                    {
                        probe.Open();
                        command.CommandText = "pragma schema_version";
                        command.ExecuteScalar();
                    }
                }
                return Open(raiseError, rolloverError, useOfflineLogging, container);
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == raw.SQLITE_CORRUPT || ex.SqliteErrorCode == raw.SQLITE_NOTADB)
            {
                SqliteConnection.ClearAllPools();
                container?.TestStub(path);
                return Open(raiseError, rolloverError, useOfflineLogging, container);
            }
        }

        private static TemplateInvoker Open(Action<Exception> raiseError, Action<PageManager, Exception> rolloverError, bool useOfflineLogging, PaneProvider container)
        {
            var database = new PageManager(yj, string.Empty, true, DomainStream.dataMap, null);
            try
            {
                database.IncreaseConnection += raiseError;
                return new TemplateInvoker(database, useOfflineLogging, rolloverError, container);
            }
            catch
            {
                // The file is let go before it can be moved aside.
                using (PageManager.NetworkStack scope = database.CloneStream())
                {
                    scope.SearchStore(true);
                }
                throw;
            }
        }

        /// <summary>
        /// Starts the folder over after its master data file was moved aside: the folder is made
        /// again and an empty master data file created in it.
        /// </summary>
        public static void DetachConfig(string sessionsFolder)
        {
            if (!Directory.Exists(sessionsFolder))
            {
                Directory.CreateDirectory(sessionsFolder);
            }
            using (SqliteConnection connection = PaneProvider.AttachView(Path.Combine(sessionsFolder, yj), false))
            {
                connection.Open();
                connection.Close();
            }
        }

        /// <summary>
        /// Creates the session's page for one period file, sets its range to the period and adds
        /// it to the pool. The master rows for it are written by RebuildBuilder.
        /// </summary>
        public PageManager ListRegistry(DateTimeRange scope, string directoryName, string fileName, string sessionID, bool openConnection)
        {
            var page = new PageManager(fileName, directoryName, openConnection, DomainStream.reasonEnabled, sessionID);
            using (PageManager.NetworkStack range = page.CloneStream())
            {
                range.QuoteForm = scope.Start;
                range.ShowIcon = scope.End;
            }
            _pool.ProcessResource(page, sessionID);
            return page;
        }

        /// <summary>
        /// Registers a new session in the master data file and returns its row id. Only the
        /// session id and its first period go in (TreeNodeLayout); the rest of the session row has
        /// no query class.
        /// </summary>
        public long TestXmlFile(FunctionSettings session)
        {
            DateTimeRange range = session.reasonEnabled?.ProcessResource ?? new DateTimeRange(DateTime.UtcNow, DateTime.UtcNow);
            long dbID = _database.ResolveSolution(connection =>
            {
                TreeNodeLayout insert = _database.JoinCondition<TreeNodeLayout>(true);
                insert.SessionID.Value = session.SessionID;
                insert.StartTime.Value = EmulatorProviderSelectionType.InsertToolbar(range.Start);
                insert.EndTime.Value = EmulatorProviderSelectionType.InsertToolbar(range.End);
                insert.InsertToolbar();
                return AspectTable.IncreaseConnection(connection);
            });
            session.DbID = dbID;
            return dbID;
        }

        /// <summary>
        /// Puts a session's files into the pool under the session id and its row id. New files get
        /// the next master number of the session, so the pool takes the newest as the latest; the
        /// file rows of the master data file have no query class to write them.
        /// </summary>
        public void RebuildBuilder(SessionFile file, bool isNew)
        {
            foreach (PageManager page in file.reasonEnabled)
            {
                page.SessionID = file.yh;
                page.SessionDbID = file.yg;
                if (isNew)
                {
                    SolutionDictionary known = _pool.IncreaseConnection(file.yh);
                    page.MasterDbID = known.Count == 0 ? 1 : known.Max(p => p.MasterDbID) + 1;
                }
                _pool.ProcessResource(page, file.yh);
            }
        }

        /// <summary>
        /// The page for filePath at time. With newFile a new period file of the session is
        /// started (named like the session's first file, registered with RebuildBuilder);
        /// otherwise the existing file is opened again, read-only when asked.
        /// </summary>
        public PageManager FreeFunction(string sessionID, string filePath, bool readOnly, DateTime time, bool newFile)
        {
            DateTimeRange scope = _container != null ? _container.DisableFunction(time) : new DateTimeRange(time, time);
            PageManager latest = _pool.SaveFunction(sessionID);
            if (newFile)
            {
                string target = PaneProvider.AllocateForm.TryGetValue(sessionID, out FunctionSettings cached) && !string.IsNullOrEmpty(cached.OriginalTarget)
                    ? cached.OriginalTarget
                    : Path.GetFileNameWithoutExtension(filePath);
                string path = _container.DetachTreeNode(target, sessionID, time, false);
                PageManager created = ListRegistry(scope, new DirectoryInfo(Path.GetDirectoryName(path)).Name, Path.GetFileName(path), sessionID, true);
                RebuildBuilder(new SessionFile
                {
                    yh = sessionID,
                    yg = latest?.SessionDbID ?? -1L,
                    reasonEnabled = new List<PageManager> { created }
                }, true);
                return created;
            }

            PageManager open = _pool.IncreaseConnection(sessionID).FirstOrDefault(p => string.Equals(p.SaveFunction, filePath, StringComparison.Ordinal));
            if (open != null)
            {
                return open;
            }
            var page = new PageManager(Path.GetFileName(filePath), new DirectoryInfo(Path.GetDirectoryName(filePath)).Name, true, readOnly ? DomainStream.previousAddress : DomainStream.reasonEnabled, sessionID);
            using (PageManager.NetworkStack range = page.CloneStream())
            {
                range.QuoteForm = scope.Start;
                range.ShowIcon = scope.End;
            }
            page.SessionDbID = latest?.SessionDbID ?? -1L;
            page.MasterDbID = latest?.MasterDbID ?? 0L;
            _pool.ProcessResource(page, sessionID);
            return page;
        }

        /// <summary>
        /// A session row as the master data file holds it, in ContextScope's constructor order:
        /// DbID, SessionID, StartTime, EndTime, OriginalTarget, TargetDescription, TargetAddress,
        /// PersistenceMode, AdHocLoadCycles, SampleCount, DynamicDnsMode, MagnetoID, SentinelID,
        /// HubSentinelID, HubSessionID, CollectorMode.
        /// </summary>
        public ContextScope ReduceIcon(IDataRecord record)
        {
            IPAddress address;
            IPAddress.TryParse(Text(record, 6), out address);
            return new ContextScope(
                Number(record, 0),
                Text(record, 1),
                EmulatorProviderSelectionType.SearchStore(Number(record, 2)),
                EmulatorProviderSelectionType.SearchStore(Number(record, 3)),
                Text(record, 4),
                Text(record, 5) ?? string.Empty,
                address,
                (SessionPersistenceMode)Number(record, 7),
                (int)Number(record, 8),
                (int)Number(record, 9),
                (DynamicDnsMode)Number(record, 10),
                Text(record, 11),
                Text(record, 12),
                Number(record, 13),
                Number(record, 14),
                (CollectorMode)Number(record, 15));
        }

        private static long Number(IDataRecord record, int i)
        {
            return i < record.FieldCount && !record.IsDBNull(i) ? Convert.ToInt64(record.GetValue(i)) : 0L;
        }

        private static string Text(IDataRecord record, int i)
        {
            return i < record.FieldCount && !record.IsDBNull(i) ? Convert.ToString(record.GetValue(i)) : null;
        }

        /// <summary>
        /// Ad hoc sessions whose next load cycle reaches the threshold: they are due for deletion.
        /// Counting the cycle up in the master row has no query class.
        /// </summary>
        public List<string> SortProcess(int threshold)
        {
            return SaveFunction()
                .OfType<ContextScope>()
                .Where(s => s.PersistenceMode == SessionPersistenceMode.AdHoc && s.AdHocLoadCycles + 1 >= threshold)
                .Select(s => s.SessionID)
                .ToList();
        }

        /// <summary>
        /// Latest page of a session, or null when the pool holds none.
        /// </summary>
        public PageManager DisableFunction(string sessionID)
        {
            return _pool.SaveFunction(sessionID);
        }

        /// <summary>
        /// The session's writable page whose range covers the scope, or null.
        /// </summary>
        public PageManager ProcessAspect(string sessionID, DateTimeRange scope)
        {
            return _pool.CloneStream(sessionID, scope.Start, scope.End);
        }

        public List<PageManager> JoinOutline(string sessionID, DateTime start, DateTime end, bool writableOnly)
        {
            return _pool.DisconnectCondition(sessionID, start, end, writableOnly);
        }

        public List<PageManager> JoinOutline(string sessionID, DateTimeRange range, bool writableOnly)
        {
            return _pool.DisconnectCondition(sessionID, range.Start, range.End, writableOnly);
        }

        /// <summary>
        /// Every page of a session in time order (empty for an unknown session).
        /// </summary>
        public SolutionDictionary DetachTreeNode(string sessionID)
        {
            return _pool.IncreaseConnection(sessionID);
        }

        // NetworkType: master rows.

        /// <summary>
        /// Path of the session's latest file, or null.
        /// </summary>
        public string IncreaseConnection(string sessionID)
        {
            return DisableFunction(sessionID)?.SaveFunction;
        }

        /// <summary>
        /// Every stored session (ComponentTable).
        /// </summary>
        public ISessionSnapshot[] SaveFunction()
        {
            return _database.ResolveSolution(connection =>
            {
                var snapshots = new List<ISessionSnapshot>();
                using (PageEditor reader = _database.JoinCondition<ComponentTable>(true).SearchStore())
                {
                    while (reader.Read())
                    {
                        snapshots.Add(ReduceIcon(reader));
                    }
                }
                return snapshots.ToArray();
            }) ?? new ISessionSnapshot[0];
        }

        /// <summary>
        /// The stored sessions of one sentinel or magneto client.
        /// </summary>
        public ISessionSnapshot[] ShowIcon(string clientID)
        {
            return SaveFunction().OfType<ContextScope>()
                .Where(s => s.SentinelID == clientID || s.MagnetoID == clientID)
                .ToArray<ISessionSnapshot>();
        }

        /// <summary>
        /// First start and last end over the client's stored sessions (both MinValue when it has
        /// none).
        /// </summary>
        public void SearchProcess(out DateTime firstSeen, out DateTime lastSeen, string clientID)
        {
            ContextScope[] sessions = ShowIcon(clientID).OfType<ContextScope>().ToArray();
            firstSeen = sessions.Length == 0 ? DateTime.MinValue : sessions.Min(s => s.StartTime);
            lastSeen = sessions.Length == 0 ? DateTime.MinValue : sessions.Max(s => s.EndTime);
        }

        /// <summary>
        /// One stored session by id (FunctionFactory), or null.
        /// </summary>
        public ContextScope DisconnectCondition(string sessionID)
        {
            return _database.ResolveSolution(connection =>
            {
                FunctionFactory query = _database.JoinCondition<FunctionFactory>(true);
                query.SessionID.Value = sessionID;
                using (PageEditor reader = query.SearchStore())
                {
                    return reader.Read() ? ReduceIcon(reader) : null;
                }
            });
        }

        public ISessionSnapshot JoinCondition(string sessionID)
        {
            return DisconnectCondition(sessionID);
        }

        /// <summary>
        /// Row id and original target of a stored session; (0, null) when it is not stored.
        /// </summary>
        public (long, string) SearchStore(string sessionID)
        {
            ContextScope session = DisconnectCondition(sessionID);
            return session == null ? (0L, null) : (session.DbID, session.OriginalTarget);
        }

        /// <summary>
        /// Hub sync states of a session (RegistryScope): last hub sample set per row.
        /// </summary>
        public ISessionSyncState[] InsertToolbar(string sessionID)
        {
            return _database.ResolveSolution(connection =>
            {
                RegistryScope query = _database.JoinCondition<RegistryScope>(true);
                query.SessionID.Value = sessionID;
                var states = new List<ISessionSyncState>();
                using (PageEditor reader = query.SearchStore())
                {
                    while (reader.Read())
                    {
                        states.Add(new SessionSyncState
                        {
                            DbID = Number(reader, 0),
                            LastHubSampleSetID = Number(reader, 1)
                        });
                    }
                }
                return states.ToArray();
            }) ?? new ISessionSyncState[0];
        }

        /// <summary>
        /// Stored sample count of a session.
        /// </summary>
        public long ReduceControl(string sessionID)
        {
            return DisconnectCondition(sessionID)?.SampleCount ?? 0L;
        }

        /// <summary>
        /// True when the master data file holds any session (FormDictionary counts them).
        /// </summary>
        public bool ProcessResource()
        {
            object count = _database.ResolveSolution(connection => _database.JoinCondition<FormDictionary>(true).ReduceControl());
            return count != null && count != DBNull.Value && Convert.ToInt64(count) > 0;
        }

        /// <summary>
        /// Integrity of the master data file and of every pooled session file, one line per file.
        /// </summary>
        public string[] CloneStream()
        {
            var paths = new List<string> { _database.SaveFunction };
            foreach (ContextScope session in SaveFunction().OfType<ContextScope>())
            {
                paths.AddRange(DetachTreeNode(session.SessionID).Select(p => p.SaveFunction));
            }
            return paths.Distinct().Select(path =>
            {
                Exception error = null;
                bool valid = new ToolboxToken().RegisterCommand<SQLite3Provider_e_sqlite3>(path, ex => error = ex);
                return path + ": " + (valid ? "ok" : "failed" + (error == null ? string.Empty : " (" + error.Message + ")"));
            }).ToArray();
        }

        /// <summary>
        /// Forgets a session: its master rows (MethodDesigner) and its pages in the pool. The
        /// files stay.
        /// </summary>
        public void SelectEmulator(string sessionID)
        {
            _database.ResolveSolution(connection =>
            {
                MethodDesigner delete = _database.JoinCondition<MethodDesigner>(true);
                delete.SessionID.Value = sessionID;
                delete.InsertToolbar();
            });
            _pool.JoinCondition(sessionID);
            _pool.SelectEmulator(sessionID);
        }

        /// <summary>
        /// Deletes a session: forgets it, takes it out of the squads and deletes its files (with
        /// their journal files), in the background when a file is still held open.
        /// </summary>
        public void ReplaceNode(string sessionID)
        {
            List<string> files = DetachTreeNode(sessionID).Select(p => p.SaveFunction).ToList();
            SelectEmulator(sessionID);
            SquadStorage.SearchProcess(sessionID);
            PaneProvider.AllocateForm.TryRemove(sessionID, out _);
            foreach (string file in files)
            {
                foreach (string suffix in new[] { string.Empty, "-wal", "-shm", "-journal" })
                {
                    ToolboxToken.ShowIcon(file + suffix, true);
                }
            }
        }

        /// <summary>
        /// Copy of the master data file, taken with the SQLite backup API into memory so the live
        /// file stays in use.
        /// </summary>
        public byte[] QuoteForm()
        {
            string copyPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Path.GetExtension(yj));
            try
            {
                _database.ResolveSolution(connection =>
                {
                    using (var copy = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copyPath, Pooling = false }.ConnectionString))
                    {
                        copy.Open();
                        connection.BackupDatabase(copy);
                        copy.Close();
                    }
                });
                return File.Exists(copyPath) ? File.ReadAllBytes(copyPath) : null;
            }
            finally
            {
                if (File.Exists(copyPath))
                {
                    File.Delete(copyPath);
                }
            }
        }

        /// <summary>
        /// The hub's last sample set of a session (NodeDictionary).
        /// </summary>
        internal void SelectEmulator(long sessionDbID, long lastHubSampleSetID)
        {
            _database.ResolveSolution(connection =>
            {
                NodeDictionary update = _database.JoinCondition<NodeDictionary>(true);
                update.IDParam.Value = sessionDbID;
                update.LastHubSampleSetIDParam.Value = lastHubSampleSetID;
                update.InsertToolbar();
            });
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _poolCancel.Cancel();
            _pool?.Dispose();
            using (PageManager.NetworkStack scope = _database.CloneStream())
            {
                scope.SearchStore(true);
            }
        }
    }

    /// <summary>
    /// Hub sync state of a stored session row.
    /// </summary>
    public class SessionSyncState : ISessionSyncState
    {
        public long DbID { get; set; }

        public long LastHubSampleSetID { get; set; }
    }
}
