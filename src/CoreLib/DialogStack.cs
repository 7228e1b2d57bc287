/*
 * Keeps PageManager sessions grouped into SolutionDictionary lists keyed by a project or session
 * ID string. It restores them from database rows at construction, then runs a background loop that
 * closes idle ones. Queries return a whole group, a cached earliest or latest session, or the
 * sessions whose timestamps fit a time window, and they stamp matched sessions with the access
 * time that the cleanup loop checks. The instance lock guards the dictionary and each group's own
 * lock guards its list; where the two are nested, the instance lock comes first. SQLite
 * connections handed over through sessions' reasonEnabled events close on background tasks and are
 * tracked so RegisterCommand and Dispose can wait for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Xml.Serialization;

using Newtonsoft.Json;

using Seldevel.Common;

using Microsoft.Data.Sqlite;

using Utils;


namespace CoreLib
{
    /// <summary>
    /// Event data that carries only a session database ID.
    /// </summary>
    public class ConditionInfo : EventArgs
    {
        long sessionDbID;

        public long SessionDbID
        {
            get
            {
                return sessionDbID;
            }

            set
            {
                sessionDbID = value;
            }
        }
    }

    public class DialogStack : IDisposable
    {
        /// <summary>
        /// Maps each key to its session group. The map itself is read and written only under
        /// lock(this), while a group's contents are guarded by that group's own lock.
        /// </summary>
        Dictionary<string, SolutionDictionary> eventMap = null;
        CancellationToken cancellationToken;
        /// <summary>
        /// Invoked with the failing session and its exception whenever a registered session raises
        /// its IncreaseConnection event.
        /// </summary>
        Action<PageManager, Exception> errorHandler;
        /// <summary>
        /// Backing field for LegacyDatabase, which is the only code that writes it; the
        /// constructor's logger argument goes to RestoreSessions instead.
        /// </summary>
        PageManager logger;

        /// <summary>
        /// Starts signaled because no connections are pending. CloseConnection resets it when it
        /// queues a close and sets it again when the tracked list empties.
        /// </summary>
        ManualResetEvent allSessionsClosedEvent = new ManualResetEvent(true);

        /// <summary>
        /// Connections whose background close is still running; its own lock also guards the signal
        /// changes above.
        /// </summary>
        List<SqliteConnection> allConnections = new List<SqliteConnection>();


        /// <summary>
        /// Sessions are restored synchronously, so the map is filled and the cleanup loop queued by
        /// the time the constructor returns.
        /// </summary>
        public DialogStack(PageManager logger, PageManager initData, CancellationToken cancellationToken, Action<PageManager, Exception> errorHandler)
        {
            this.cancellationToken = cancellationToken;

            this.errorHandler = errorHandler;

            eventMap = new Dictionary<string, SolutionDictionary>();

            this.RestoreSessions(logger, initData);
        }

        public PageManager LegacyDatabase
        {
            get
            {
                return logger;
            }

            set
            {
                logger = value;
            }
        }

        /// <summary>
        /// Asks every registered session to close through its NetworkStack scope, then blocks until
        /// all connections passed to CloseConnection have finished closing. The groups stay in the
        /// map. The wait happens after the instance lock is released, so handlers that take that
        /// lock can still run.
        /// </summary>
        public void RegisterCommand()
        {
            lock (this)
            {
                foreach (SolutionDictionary sessions in eventMap.Values)
                {
                    foreach (PageManager session in sessions)
                    {
                        using (PageManager.NetworkStack initializer = session.CloneStream())
                        {
                            initializer.SearchStore(false);
                        }
                    }
                }
            }

            // If no close is pending, the event is already signaled and this returns at once.
            bool end = allSessionsClosedEvent.WaitOne();
        }

        /// <summary>
        /// Disposal closes sessions and waits for their connections; the cleanup loop stops only
        /// through the constructor's token.
        /// </summary>
        public void Dispose()
        {
            RegisterCommand();
        }

        /// <summary>
        /// Returns the live group for the key. For an unknown key it returns a fresh empty group
        /// that is not added to the map, so changes to that result are not seen by later lookups.
        /// </summary>
        public SolutionDictionary IncreaseConnection(string project)
        {
            lock (this)
            {
                if (!eventMap.TryGetValue(project, out SolutionDictionary dataConnection))
                {
                    return new SolutionDictionary();
                }

                return dataConnection;
            }
        }

        /// <summary>
        /// Returns the first session in the group whose InsertToolbar flag is set. Returns null
        /// when the key is unknown or when no session has the flag set.
        /// </summary>
        public PageManager QuoteForm(string project)
        {
            lock (this)
            {
                eventMap.TryGetValue(project, out SolutionDictionary dataConnection);

                if (dataConnection == null)
                {
                    return null;
                }

                return dataConnection.Where(x => x.InsertToolbar).FirstOrDefault();
            }
        }

        /// <summary>
        /// Looks up the sessions overlapping this session's own ProcessResource window under its
        /// SessionID key and picks one by MasterDbID through the list's QuoteForm helper. If the
        /// window query yields null, the given session itself is returned. The query also stamps
        /// every matched session's access time.
        /// </summary>
        PageManager FindEarliestSession(PageManager sessionManager)
        {
            List<PageManager> relevantSessions = DisconnectCondition(sessionManager.SessionID, sessionManager.ProcessResource.Start, sessionManager.ProcessResource.End);

            if (relevantSessions == null)
            {
                return sessionManager;
            }

            return relevantSessions.QuoteForm((x) => x.MasterDbID);
        }

        /// <summary>
        /// Works like FindEarliestSession but chooses with the IncreaseConnection helper. Both run
        /// from SearchStore or SaveFunction while the instance and group locks are held, and
        /// DisconnectCondition re-enters those locks, which C# allows on the same thread.
        /// </summary>
        PageManager FindLatestSession(PageManager sessionManager)
        {
            List<PageManager> relevantSessions = DisconnectCondition(sessionManager.SessionID, sessionManager.ProcessResource.Start, sessionManager.ProcessResource.End);

            if (relevantSessions == null)
            {
                return sessionManager;
            }

            return relevantSessions.IncreaseConnection((x) => x.MasterDbID);
        }

        /// <summary>
        /// Returns the group's cached previousAddress. On first use it fills the cache with the
        /// session that the group's QuoteForm helper picks by ProcessResource.Start, passed through
        /// FindEarliestSession. While the cache is non-null, later calls return it unchanged.
        /// </summary>
        public PageManager SearchStore(string project)
        {
            SolutionDictionary dataConnection = null;

            lock (this)
            {
                eventMap.TryGetValue(project, out dataConnection);
            }

            if (dataConnection == null)
            {
                return null;
            }

            // The group is re-locked together with the instance lock, so the cache is checked and
            // filled as one step.
            lock (this)
            lock (dataConnection)
            {
                if (dataConnection.previousAddress == null)
                {
                    dataConnection.previousAddress = FindEarliestSession(dataConnection.QuoteForm((x) => x.ProcessResource.Start));
                }

                return dataConnection.previousAddress;
            }
        }

        /// <summary>
        /// Mirrors SearchStore for the latest session and caches it in reasonEnabled. CloneStream
        /// also writes that field, so a successful CloneStream call replaces what this returns.
        /// </summary>
        public PageManager SaveFunction(string project)
        {
            SolutionDictionary dataConnection = null;
        
            lock (this)
            {
                eventMap.TryGetValue(project, out dataConnection);
            }
        
            if (dataConnection != null)
            {
                lock (this)
                lock (dataConnection)
                {
                    if (dataConnection.reasonEnabled == null)
                    {
                        dataConnection.reasonEnabled = FindLatestSession(dataConnection.IncreaseConnection((x) => x.ProcessResource.End));
                    }
        
                    return dataConnection.reasonEnabled;
                }
            }
        
            return null;
        }

        /// <summary>
        /// Returns the group's sessions whose timestamps fit the window. Each is tested with
        /// DirectoryOptions.RegisterCommand, once on start against its first timestamp (ShowIcon)
        /// and once on its last timestamp (QuoteForm) against end. Returns null, not an empty list,
        /// for an unknown key, for no match, or on any exception, which is traced.
        /// </summary>
        public List<PageManager> DisconnectCondition(string project, DateTime start, DateTime end, bool lockCache = false)
        {
            // Captured once, so every session matched in this call receives the same access stamp.
            DateTime savedTime = DateTime.UtcNow;

            try
            {
                SolutionDictionary dataConnection = null;

                lock (this)
                {
                    eventMap.TryGetValue(project, out dataConnection);
                }

                if (dataConnection == null)
                {
                    return null;
                }

                List<PageManager> result = new List<PageManager>();

                lock (dataConnection)
                {
                    foreach (PageManager session in dataConnection)
                    {
                        using (PageManager.NetworkStack initializer = session.CloneStream())
                        {
                            if (DirectoryOptions.RegisterCommand(start, initializer.ShowIcon) && DirectoryOptions.RegisterCommand(initializer.QuoteForm, end))
                            {
                                // The cleanup loop compares this stamp with its threshold before
                                // closing a session.
                                initializer.IncreaseConnection = savedTime;

                                result.Add(session);
                            }
                        }
                    }

                    if (result.Any() == false)
                    {
                        return null;
                    }
                }

                // Filtering happens after the null check, so with lockCache set the result can be
                // an empty list when every match has InsertToolbar set.
                if (lockCache)
                {
                    result = result.Where(x => !x.InsertToolbar).ToList();
                }
                
                return result;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());

                return null;
            }
        }

        /// <summary>
        /// Tests only the session that the group's IncreaseConnection helper picks by MasterDbID.
        /// It uses MenuItemLayout.RegisterCommand on start against that session's last timestamp,
        /// and on its first timestamp against end. On a match it stamps the access time, stores the
        /// session as the group's reasonEnabled cache and returns it; otherwise, or on any
        /// exception, it returns null without tracing.
        /// </summary>
        public PageManager CloneStream(string project, DateTime start, DateTime end)
        {
            DateTime savedTime = DateTime.UtcNow;

            try
            {
                SolutionDictionary dataConnection = null;

                lock (this)
                {
                    eventMap.TryGetValue(project, out dataConnection);
                }

                if (dataConnection == null)
                {
                    return null;
                }

                PageManager uncompletedSession = null;

                lock (dataConnection)
                {
                    PageManager latestSession = dataConnection.IncreaseConnection((x) => x.MasterDbID);

                    using (PageManager.NetworkStack initializer = latestSession.CloneStream())
                    {
                        if (MenuItemLayout.RegisterCommand(start, initializer.QuoteForm) && MenuItemLayout.RegisterCommand(initializer.ShowIcon, end))
                        {
                            initializer.IncreaseConnection = savedTime;

                            uncompletedSession = latestSession;

                            dataConnection.reasonEnabled = uncompletedSession;

                            return uncompletedSession;
                        }
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Registers a session under the key. A new key gets a one-element group. In an existing
        /// group, a session whose SaveFunction equals one already present is ignored; otherwise it
        /// is inserted in order of ProcessResource.Start.
        /// </summary>
        public void ProcessResource(PageManager sessionManager, string project)
        {
            // Subscribes CloseConnection only when no handler is attached yet, so a session
            // already wired by RestoreSessions is not subscribed twice.
            if (sessionManager.reasonEnabled == null)
            {
                sessionManager.reasonEnabled += CloseConnection;
            }

            SolutionDictionary dataConnection;

            lock (this)
            {
                if (eventMap.TryGetValue(project, out dataConnection) == false || dataConnection == null)
                {
                    sessionManager.IncreaseConnection += (exception) =>
                    {
                        this.errorHandler(sessionManager, exception);
                    };

                    // RemoveSession looks the group up by the session's SessionID, not by this
                    // key.
                    sessionManager.RegisterCommand += () =>
                    {
                        this.RemoveSession(sessionManager);
                    };

                    dataConnection = new SolutionDictionary()
                    {
                        sessionManager,
                    };

                    eventMap[project] = dataConnection;

                    return;
                }
            }

            DateTimeRange range;
            // The range is read outside both locks, before the group lock is taken.
            using (PageManager.NetworkStack initializer = sessionManager.CloneStream()) 
            {
                range = initializer.InsertToolbar;
            }

            lock (dataConnection)
            {
                // Returns before the error and removal handlers are attached, so a rejected
                // duplicate keeps only the CloseConnection subscription made above.
                if (dataConnection.Any(x => x.SaveFunction.Equals(sessionManager.SaveFunction)))
                {
                    return;
                }

                sessionManager.IncreaseConnection += (exception) =>
                {
                    this.errorHandler(sessionManager, exception);
                };

                sessionManager.RegisterCommand += () =>
                {
                    this.RemoveSession(sessionManager);
                };

                if (dataConnection.Any())
                {
                    // Finds the last existing session for which ResourceTable.RegisterCommand
                    // passes on its start against the new range start. If the check passes for
                    // indexes 0 and 1 of a three-session group, laterSession is at index 1 and the
                    // new session goes to index 2.
                    PageManager laterSession = dataConnection.LastOrDefault(x => ResourceTable.RegisterCommand(x.ProcessResource.Start, range.Start));

                    if (laterSession == null)
                    {
                        dataConnection.Insert(0, sessionManager);
                        return;
                    }

                    int laterIndex = dataConnection.IndexOf(laterSession);

                    // Both branches place the new session right after laterSession; Add covers the
                    // case where laterSession is last.
                    if (laterIndex != dataConnection.Count() - 1)
                    {
                        dataConnection.Insert(laterIndex + 1, sessionManager);
                        return;
                    }

                    dataConnection.Add(sessionManager);
                }
                else
                {
                    // A key can map to an existing but empty group after pruning, and then the
                    // session is simply appended.
                    dataConnection.Add(sessionManager);
                }
            }
        }

        /// <summary>
        /// True when the group has any session with InsertToolbar set; false for an unknown key.
        /// </summary>
        public bool ReplaceNode(string project)
        {
            lock (this)
            {
                eventMap.TryGetValue(project, out SolutionDictionary dataConnection);

                if (dataConnection == null)
                {
                    return false;
                }

                return dataConnection.Any(x => x.InsertToolbar);
            }
        }

        /// <summary>
        /// Handler for sessions' reasonEnabled event. It closes an open connection on a thread-pool
        /// task and keeps allConnections and the signal in step so RegisterCommand can wait. A
        /// null, closed or broken connection is ignored and never resets the signal.
        /// </summary>
        void CloseConnection(SqliteConnection dataMap)
        {
            if (dataMap == null || dataMap.State == System.Data.ConnectionState.Closed || dataMap.State == System.Data.ConnectionState.Broken)
            {
                return;
            }

            // Add and Reset share the lock with the removal below, so the signal is set only when
            // the list is empty. With two pending connections, the first to finish leaves one
            // entry and the signal stays reset.
            lock (allConnections)
            {
                allConnections.Add(dataMap);

                allSessionsClosedEvent.Reset();
            }

            Task reservation = Task.Run(() => 
            {
                try
                {
                    dataMap.Close();
                }
                finally
                {
                    lock (allConnections)
                    {
                        bool didRemove = allConnections.Remove(dataMap);

                        if (allConnections.Count == 0)
                        {
                            allSessionsClosedEvent.Set();
                        }
                    }
                }

                dataMap.Dispose();
            });
        }

        /// <summary>
        /// Drops every session with InsertToolbar set from all groups without closing them; emptied
        /// groups stay in the map.
        /// </summary>
        public void SearchProcess()
        {
            lock (this)
            {
                foreach (var allSessions in eventMap.Values)
                {
                    lock (allSessions)
                    {
                        int prunedItems = allSessions.RemoveAll((x) => x.InsertToolbar);
                    }
                }
            }
        }

        /// <summary>
        /// Same pruning as SearchProcess, restricted to one key.
        /// </summary>
        public void SelectEmulator(string project)
        {
            lock (this)
            {
                if (eventMap.TryGetValue(project, out SolutionDictionary dataConnection))
                {
                    if (dataConnection != null)
                    {
                        lock (dataConnection)
                        {
                            int prunedItems = dataConnection.RemoveAll((x) => x.InsertToolbar);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes and then removes every session in the group whose InsertToolbar flag is not set;
        /// sessions with the flag set stay.
        /// </summary>
        public void JoinCondition(string project)
        {
            lock (this)
            {
                if (eventMap.TryGetValue(project, out SolutionDictionary dataConnection))
                {
                    if (dataConnection != null)
                    {
                        lock (dataConnection)
                        {
                            // Iterating a ToList copy keeps the loop valid if closing a session
                            // changes the group. RemoveSession, for example, can re-enter both
                            // locks on this thread.
                            dataConnection.Where((x) => !x.InsertToolbar).ToList().ForEach((x) =>
                            {
                                using (PageManager.NetworkStack initializer = x.CloneStream())
                                {
                                    initializer.SearchStore(false);
                                }
                            });

                            // Uses the same predicate as the close loop, so the sessions just
                            // closed leave the group.
                            int prunedItems = dataConnection.RemoveAll((x) => !x.InsertToolbar);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the session from the group stored under its SessionID, then closes it outside
        /// all locks. The session is closed even when the key is missing or the session is not in
        /// the group.
        /// </summary>
        void RemoveSession(PageManager sessionManager)
        { 
            lock (this)
            {
                if (eventMap.TryGetValue(sessionManager.SessionID, out SolutionDictionary dataConnection))
                {
                    if (dataConnection != null)
                    {
                        lock (dataConnection)
                        {
                            bool didRemove = dataConnection.Remove(sessionManager);
                        }
                    }
                }
            }

            using (PageManager.NetworkStack initializer = sessionManager.CloneStream())
            {
                initializer.SearchStore(false);
            }
        }

        /// <summary>
        /// Rebuilds the map from rows read through the logger's scope while holding the instance
        /// lock. Column 0 is the session database ID, 1 the timestamp used as file name and 2 the
        /// project. Columns 4 and 3 give the first and last remote timestamps, 5 the session ID and
        /// 6 the value stored as MasterDbID.
        /// </summary>
        void RestoreSessions(PageManager logger, PageManager initData)
        {
            lock (this)
            {
                using (PageManager.NetworkStack initializer = logger.DisconnectCondition())
                {
                    using (DatabaseLoader databaseAccess = initializer.CloneStream<DatabaseLoader>(false))
                    {
                        using (PageEditor databaseReader = databaseAccess.SearchStore())
                        {
                            while (databaseReader.Read())
                            {
                                string sessionTimestamp = databaseReader.GetString(1);
                                string project = databaseReader.GetString(2);

                                // An empty project marks a legacy row. Such rows are built only
                                // from initData and are skipped when it is null.
                                bool legacy = project.Length == 0;
                                string databaseFilePath = Path.Combine(PaneProvider.categoryEnabled, EditorOptions.RegisterCommand(11311), project, sessionTimestamp);
                                
                                DateTime firstRemoteTimestamp = EmulatorProviderSelectionType.SearchStore(databaseReader.GetInt64(4));
                                DateTime lastRemoteTimestamp = EmulatorProviderSelectionType.SearchStore(databaseReader.GetInt64(3));

                                string sessionID = databaseReader.GetString(5);

                                long sessionDbId = databaseReader.GetInt64(0);
                                long probeId = databaseReader.GetInt64(6);

                                if (legacy)
                                {
                                    if (initData == null)
                                    {
                                        continue;
                                    }
                                }

                                // A non-legacy row is restored only when a file exists at the path
                                // built from its project and session timestamp.
                                if (legacy || File.Exists(databaseFilePath))
                                {
                                    PageManager sessionManager = legacy ? initData.SelectEmulator(initData) : new PageManager(sessionTimestamp, project, false, DomainStream.reasonEnabled, sessionID);

                                    // Subscribed here so ProcessResource finds a non-null handler
                                    // and does not add CloseConnection again.
                                    sessionManager.reasonEnabled += CloseConnection;

                                    using (PageManager.NetworkStack failureSafeClosableScope = sessionManager.CloneStream())
                                    {
                                        // These timestamps are the ones DisconnectCondition and
                                        // CloneStream compare against requested windows.
                                        failureSafeClosableScope.ShowIcon = firstRemoteTimestamp;
                                        failureSafeClosableScope.QuoteForm = lastRemoteTimestamp;

                                        sessionManager.SessionDbID = sessionDbId;
                                        sessionManager.SessionID = sessionID;
                                        sessionManager.MasterDbID = probeId;
                                    }

                                    // Keyed by the session ID, not the project, so RemoveSession's
                                    // SessionID lookup finds the session. ProcessResource
                                    // re-enters the instance lock already held here.
                                    this.ProcessResource(sessionManager, sessionManager.SessionID);
                                }
                            }
                        }
                    }
                }
            }

            // perform cleanup of old sessions asynchronously in the background until cancellation is requested
            this.StartCleanup();
        }

        /// <summary>
        /// The returned task is not stored, so the loop stops only through the cancellation token.
        /// If the token is already cancelled, the loop does not start.
        /// </summary>
        void StartCleanup()
        {
            var reservation = Task.Factory.StartNew(this.CleanupSessionsAsync, TaskCreationOptions.LongRunning, this.cancellationToken);
        }

        /// <summary>
        /// Closes and then removes every session in the group whose SearchStore flag is set. It
        /// iterates a ToList copy for the same reason as JoinCondition.
        /// </summary>
        public void DetachConfig(string project)
        {
            lock (this)
            {
                if (eventMap.TryGetValue(project, out SolutionDictionary sessions))
                {
                    if (sessions != null)
                    {
                        lock (sessions)
                        {
                            sessions.Where((x) => x.SearchStore).ToList().ForEach((x) =>
                            {
                                using (PageManager.NetworkStack initializer = x.CloneStream())
                                {
                                    initializer.SearchStore(false);
                                }
                            });

                            int prunedItems = sessions.RemoveAll((x) => x.SearchStore);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every 30 seconds, collects sessions whose ReplaceNode() returns true and checks each
        /// access stamp with MethodService.RegisterCommand against a threshold derived from the
        /// current UTC time and one minute. It closes those that fail the check, unless
        /// InsertToolbar or SearchStore is set.
        /// </summary>
        async Task CleanupSessionsAsync(object parameter)
        {
            var cancellationToken = this.cancellationToken;

            while (!cancellationToken.IsCancellationRequested)
            {
                // When the token is cancelled, Task.Delay throws here instead of the loop reaching
                // its while check, so the task ends as cancelled.
                await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);

                var dateThreshold = EmulatorTable.RegisterCommand(DateTime.UtcNow, TimeSpan.FromMinutes(1));

                List<PageManager> collectedSessions = new List<PageManager>();

                // Candidates are only collected under the locks and are closed after both are
                // released. Other threads' lookups are not held up, and a RemoveSession triggered
                // by a close cannot change a group while it is being enumerated.
                lock (this)
                {
                    foreach (SolutionDictionary allSessions in eventMap.Values)
                    {
                        lock (allSessions)
                        using (IEnumerator<PageManager> enumerator = allSessions.Where(x => x.ReplaceNode()).GetEnumerator())
                        {
                            while (enumerator.MoveNext())
                            {
                                PageManager sessionToClose = enumerator.Current;

                                collectedSessions.Add(sessionToClose);
                            }
                        }
                    }
                }

                foreach (PageManager session in collectedSessions)
                {
                    using (PageManager.NetworkStack closableScope = session.CloneStream())
                    {
                        if (!MethodService.RegisterCommand(closableScope.IncreaseConnection, dateThreshold))
                        {
                            // Sessions with InsertToolbar or SearchStore set are kept even when
                            // idle.
                            if (session.InsertToolbar || session.SearchStore)
                            {
                                continue;
                            }

                            closableScope.SearchStore(false);
                        }
                    }
                }
            }
        }
    }
}
