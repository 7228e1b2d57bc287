using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;
using Seldevel.Common;
using SQLitePCL;

namespace CoreLib
{
    /// <summary>
    /// Master storage: the master data file (sessions.ppdata) in the sessions folder and the pool
    /// of session files (DialogStack) it lists. This part holds the pool lookups and the file-level
    /// jobs; the jobs that read or write master rows run through hidden SQL and are not written
    /// here (see the persistence README).
    /// </summary>
    public partial class TemplateInvoker : IDisposable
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
        private DialogStack _pool;
        private PageManager _database;
        private bool _offlineLogging;
        private bool _disposed;

        private TemplateInvoker(PageManager database, bool offlineLogging, Action<PageManager, Exception> rolloverError)
        {
            _database = database;
            _offlineLogging = offlineLogging;
            _pool = new DialogStack(database, null, _poolCancel.Token, rolloverError);
        }

        public PageManager Database
        {
            get { return _database; }
        }

        /// <summary>
        /// Legacy single-file session store; no implementation of GroupSettings exists, so it
        /// stays null and PaneProvider's null checks skip it.
        /// </summary>
        public GroupSettings LegacyStorage { get; private set; }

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

        public bool CloseOutline
        {
            get { return _offlineLogging; }
        }

        /// <summary>
        /// Opens the master data file of the sessions folder and loads the pool from it.
        /// </summary>
        public static TemplateInvoker DisposeWindow(string sessionsFolder, Action<Exception> raiseError, Action<PageManager, Exception> rolloverError, bool useOfflineLogging, PaneProvider container, Action lockCache)
        {
            if (!Directory.Exists(sessionsFolder))
            {
                Directory.CreateDirectory(sessionsFolder);
            }
            var database = new PageManager(yj, string.Empty, true, DomainStream.dataMap, null);
            database.IncreaseConnection += raiseError;
            return new TemplateInvoker(database, useOfflineLogging, rolloverError);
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
        /// Every page of a session in time order.
        /// </summary>
        public IEnumerable<PageManager> DetachTreeNode(string sessionID)
        {
            return _pool.IncreaseConnection(sessionID);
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
        /// Integrity of the master data file (the check's SQL is the hidden one ToolboxToken runs).
        /// </summary>
        public bool ProcessResource()
        {
            return new ToolboxToken().RegisterCommand<SQLite3Provider_e_sqlite3>(_database.SaveFunction, null);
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
}
