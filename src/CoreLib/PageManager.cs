/*
 * Wraps one SQLite connection for a database file and runs caller work against it under a shared
 * reader-writer lock. The constructor either opens a shared-cache in-memory database or gets a
 * connection from PaneProvider.AttachView, depending on the config name. DetachForm and
 * ResolveSolution hand the connection to a callback; if the callback throws, the failure goes
 * through ReportException and a bounded retry that shares the _errors list. A manager built by
 * SelectEmulator holds an owner and forwards this work to it. NetworkStack holds a handle on the
 * lock from construction until Dispose and forwards its calls to the manager.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;
using Seldevel.Common;

namespace CoreLib
{
    public partial class PageManager
    {
        /// <summary>
        /// When set, ReleaseConnection passes the connection to this callback instead of closing
        /// and disposing it, unless isCache is true.
        /// </summary>
        internal WindowLayout reasonEnabled;
        /// <summary>
        /// ReferenceAttribute instances that JoinCondition built with the current connection, keyed
        /// by typeof(T).ToString(); ReleaseConnection clears it.
        /// </summary>
        private Dictionary<string, ReferenceAttribute> _referenceAttributes = new Dictionary<string, ReferenceAttribute>();
        /// <summary>
        /// Recursion is allowed because a NetworkStack keeps a handle on this lock for its whole
        /// life, and its calls into DetachForm or ResolveSolution take the same lock again on the
        /// same thread.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private string _configName;
        /// <summary>
        /// Set to true once retrying ends in XmlFileFactory; after that, failing calls are neither
        /// reported nor retried. The shown code never sets it back to false.
        /// </summary>
        private bool _temporarilyIgnoreErrors;
        /// <summary>
        /// Failures recorded by RetryAction and RetryFunc. Its count is checked against
        /// maxTotalGoes, and meeting the same exception object twice ends retrying. It is cleared
        /// when a call succeeds on its first try.
        /// </summary>
        private List<Exception> _errors = new List<Exception>();
        /// <summary>
        /// Non-null only for managers built through SelectEmulator; such a manager forwards
        /// connection work and JoinCondition to this owner, and its ReleaseConnection does nothing.
        /// </summary>
        private PageManager _owner;
        private object _connectionAccessLock = new object();
        private Action _onClearCachedConnection;
        /// <summary>
        /// Backs IncreaseConnection; while any handler is attached, ReportException passes
        /// exceptions to it instead of throwing.
        /// </summary>
        private Action<Exception> _onConnectionException;
        private string _fileName;
        private DateTime _lastUseTime = DateTime.Now;
        private long _sessionDbID;
        private string _sessionId;
        private long _masterDbID;
        public bool ww;
        /// <summary>
        /// StartTime and EndTime are set only through NetworkStack and read by ProcessResource and
        /// ToString.
        /// </summary>
        private DateTime _startTime;
        private DateTime _endTime;
        private SqliteConnection _sqliteConnection;
        private StateChangeEventHandler _stateChangeHandler;
        private DomainStream _typeValue;

        /// <summary>
        /// Opens no connection and sets only the type, so every other field keeps its initial
        /// value.
        /// </summary>
        [Obsolete]
        public PageManager()
        {
            this._type = DomainStream.reasonEnabled;
        }
        /// <summary>
        /// Stores the identity values first, because SaveFunction, used below, builds its path from
        /// FileName and ShowIcon.
        /// </summary>
        public PageManager(string fileName, string configName, bool openConnection, DomainStream type, string sessionId)
        {
            this.FileName = fileName;
            this.ShowIcon = configName;
            this._type = type;
            this.SessionID = sessionId;

            if (openConnection)
            {
                // Only the DomainStream.reasonEnabled type may create storage. The flag decides
                // whether the in-memory connection is opened here, and otherwise it is passed on
                // to AttachView.
                bool createIfRequired = (_type == DomainStream.reasonEnabled);
                // Uses the same config-name test as SearchStore to choose an in-process database
                // over the file at SaveFunction.
                if (DomainLayout.RegisterCommand(configName, EditorOptions.RegisterCommand(11298)))
                {
                    // A Memory-mode, Shared-cache SQLite data source lets every connection in the
                    // process that uses the same name reach one database. That database lasts only
                    // while at least one connection to it stays open.
                    var connectionStringBuilder = new SqliteConnectionStringBuilder
                        {
                            DataSource = BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(11516), this.FileName),
                            Mode = SqliteOpenMode.Memory,
                            Cache = SqliteCacheMode.Shared
                        };
                    this._connection = new SqliteConnection(connectionStringBuilder.ConnectionString);

                    if (createIfRequired)
                    {
                        // The four FunctionSettings calls run in this order against the freshly
                        // opened connection. For any other type the in-memory connection stays
                        // closed here.
                        this._connection.Open();
                        FunctionSettings.ReduceAssembly(this._connection);
                        FunctionSettings.OrderView(this._connection);
                        FunctionSettings.OrderAssembly(this._connection);
                        FunctionSettings.SortProcess(this._connection);
                    }
                }
                else
                {
                    // The connection comes from PaneProvider.AttachView for the full path;
                    // createIfRequired is passed along.
                    this._connection = PaneProvider.AttachView(this.SaveFunction, createIfRequired);
                }
                DateTime now = DateTime.UtcNow;
                // The boolean result is ignored here; the work methods call DisposeWindow again
                // before each use.
                this.DisposeWindow(now);
            }
        }
        /// <summary>
        /// Copies type, file name and config name but no connection, session or time fields, since
        /// all connection work goes through the owner.
        /// </summary>
        private PageManager(PageManager owner)
        {
            this._owner = owner;
            this._type = owner._type;
            this.FileName = owner.FileName;
            this.ShowIcon = owner.ShowIcon;
        }
        /// <summary>
        /// Lock-free subscription: the combined delegate is stored only if the field still holds
        /// the value that was read; otherwise the loop retries, so concurrent add or remove calls
        /// do not overwrite each other.
        /// </summary>
        public event Action RegisterCommand
        {
            add
            {
                Action handler = this._onClearCachedConnection;
                Action prevHandler;
                do
                {
                    prevHandler = handler;
                    Action newHandler = (Action)Delegate.Combine(prevHandler, value);
                    handler = Interlocked.CompareExchange<Action>(ref this._onClearCachedConnection, newHandler, prevHandler);
                }
                while (handler != prevHandler);
            }
            remove
            {
                Action handler = this._onClearCachedConnection;
                Action prevHandler;
                do
                {
                    prevHandler = handler;
                    Action newHandler = (Action)Delegate.Remove(prevHandler, value);
                    handler = Interlocked.CompareExchange<Action>(ref this._onClearCachedConnection, newHandler, prevHandler);
                }
                while (handler != prevHandler);
            }
        }

        /// <summary>
        /// Same compare-exchange loop as RegisterCommand. The handlers here receive the exceptions
        /// raised by connection work.
        /// </summary>
        public event Action<Exception> IncreaseConnection
        {
            add
            {
                Action<Exception> handler = this._onConnectionException;
                Action<Exception> prevHandler;
                do
                {
                    prevHandler = handler;
                    Action<Exception> newHandler = (Action<Exception>)Delegate.Combine(prevHandler, value);
                    handler = Interlocked.CompareExchange<Action<Exception>>(ref this._onConnectionException, newHandler, prevHandler);
                }
                while (handler != prevHandler);
            }
            remove
            {
                Action<Exception> handler = this._onConnectionException;
                Action<Exception> prevHandler;
                do
                {
                    prevHandler = handler;
                    Action<Exception> newHandler = (Action<Exception>)Delegate.Remove(prevHandler, value);
                    handler = Interlocked.CompareExchange<Action<Exception>>(ref this._onConnectionException, newHandler, prevHandler);
                }
                while (handler != prevHandler);
            }
        }
        public DomainStream QuoteForm
        {
            get
            {
                return this._type;
            }
        }

        /// <summary>
        /// The setter stores the value only when VectorEventArgs.RegisterCommand(old, new) returns
        /// true; otherwise the old name stays.
        /// </summary>
        public string ShowIcon
        {
            get
            {
                return this._configName;
            }
            set
            {
                if (VectorEventArgs.RegisterCommand(this._configName, value))
                {
                    this._configName = value;
                }
            }
        }

        public string FileName
        {
            get
            {
                return this._fileName;
            }
            set
            {
                this._fileName = value;
            }
        }

        public bool InsertToolbar
        {
            get
            {
                return this._type == DomainStream.previousAddress;
            }
        }

        public bool SearchStore
        {
            get
            {
                return DomainLayout.RegisterCommand(this.ShowIcon, EditorOptions.RegisterCommand(11298));
            }
        }

        private DateTime LastUseTime
        {
            get
            {
                return _lastUseTime;
            }
            set
            {
                _lastUseTime = value;
            }
        }
        /// <summary>
        /// With a non-default type the path is categoryEnabled/FileName. With the default type, the
        /// string from EditorOptions.RegisterCommand(11311) and the config name are inserted
        /// between them, e.g. FileName "a.db" and config "cfg" give categoryEnabled/&lt;that
        /// string&gt;/cfg/a.db.
        /// </summary>
        public string SaveFunction
        {
            get
            {
                if (this._type != default(DomainStream))
                    return Path.Combine(PaneProvider.categoryEnabled, this.FileName);

                return Path.Combine(PaneProvider.categoryEnabled, EditorOptions.RegisterCommand(11311), this.ShowIcon, this.FileName);
            }
        }
        public long SessionDbID
        {
            get
            {
                return this._sessionDbID;
            }
            set
            {
                this._sessionDbID = value;
            }
        }
        public string SessionID
        {
            get
            {
                return this._sessionId;
            }
            set
            {
                this._sessionId = value;
            }
        }
        public long MasterDbID
        {
            get
            {
                return this._masterDbID;
            }
            set
            {
                this._masterDbID = value;
            }
        }

        /// <summary>
        /// Both this method and CloneStream return a NetworkStack that holds the lock until it is
        /// disposed, so callers must dispose it, e.g. with using.
        /// </summary>
        public NetworkStack DisconnectCondition()
        {
            return new NetworkStack(this, isWriter: true);  
        }
        public NetworkStack CloneStream()
        {
            return new NetworkStack(this, isWriter: true);  
        }

        private DateTime StartTime
        {
            get
            {
                return _startTime;
            }
            set
            {
                _startTime = value;
            }
        }

        private DateTime EndTime
        {
            get
            {
                return _endTime;
            }
            set
            {
                _endTime = value;
            }
        }

        /// <summary>
        /// Builds a new DateTimeRange on each read, so later changes to the times are not reflected
        /// in a range already returned.
        /// </summary>
        public DateTimeRange ProcessResource
        {
            get
            {
                return new DateTimeRange(this.StartTime, this.EndTime);
            }
        }
        private SqliteConnection _connection
        {
            get
            {
                return _sqliteConnection;
            }
            set
            {
                _sqliteConnection = value;
            }
        }

        private bool IsDataMapOrDefault
        {
            get
            {
                return this._type == DomainStream.dataMap || this._type == DomainStream.reasonEnabled;
            }
        }

        private StateChangeEventHandler _StateChangeEventHandler
        {
            get
            {
                return _stateChangeHandler;
            }
            set
            {
                _stateChangeHandler = value;
            }
        }

        private DomainStream _type
        {
            get
            {
                return _typeValue;
            }
            set
            {
                _typeValue = value;
            }
        }

        // called by NetworkStack inside its lock
        private void ReleaseConnection(bool isCache = false)
        {
            // A child manager never owns a connection, so only the top-level manager releases one.
            if (this._owner == null)
            {
                // Cached ReferenceAttribute instances were built with the connection being
                // released, so they are dropped and the next JoinCondition builds new ones.
                this._referenceAttributes.Clear();
                // With isCache true or no callback, the connection is closed and disposed here;
                // otherwise the callback gets it. In both cases the field is then replaced with
                // OutlineEditor.reasonEnabled.
                if (isCache || this.reasonEnabled == null)
                {
                    this._connection?.Close();
                    this._connection?.Dispose();
                }
                else
                {
                    this.reasonEnabled.Invoke(this._connection);
                }
                this._connection = OutlineEditor.reasonEnabled;
            }
        }
        /// <summary>
        /// Builds a child bound to the owner argument, not to the instance this is called on.
        /// </summary>
        public PageManager SelectEmulator(PageManager owner)
        {
            return new PageManager(owner);
        }
        public T JoinCondition<T>(bool cached = true)
            where T : ReferenceAttribute
        {
            // A child has no cache or connection of its own, so the owner's cache serves it.
            if (this._owner != null)
                return this._owner.JoinCondition<T>(cached);

            // When the connection cannot be used, the exception message depends on whether a file
            // exists at SaveFunction.
            if (!DisposeWindow(DateTime.UtcNow))
            {
                if (!File.Exists(this.SaveFunction))
                    throw new Exception(string.Concat(EditorOptions.RegisterCommand(11332), typeof(T), EditorOptions.RegisterCommand(11417), this.SaveFunction));
                else
                    throw new Exception(string.Concat(EditorOptions.RegisterCommand(11332), typeof(T), EditorOptions.RegisterCommand(11458), this.SaveFunction));
            }
            this.LastUseTime = DateTime.UtcNow;

            ReferenceAttribute referenceAttribute;
            // we might be in cached mode but with all the caches empty, in which case we recreate every time:
            if (cached && _referenceAttributes.TryGetValue(typeof(T).ToString(), out referenceAttribute))
            {
                // A cached instance is reused. When IconHelper.RegisterCommand returns non-null
                // for the connection, the instance is given the value from PackageStream through
                // ProcessResource.
                if (IconHelper.RegisterCommand(this._connection) != null)
                {
                    referenceAttribute.ProcessResource(PackageStream.RegisterCommand(this._connection).RegisterCommand());
                }
            }
            else
            {
                // A new instance is built with its parameterless constructor and given the
                // connection. The flag is true for the dataMap and previousAddress types. With
                // cached false, a fresh instance is built on every call and none is stored.
                referenceAttribute = (ReferenceAttribute)Activator.CreateInstance<T>();
                referenceAttribute.ShowIcon(this._connection, this.QuoteForm == DomainStream.dataMap || this.QuoteForm == DomainStream.previousAddress);
                if (cached)
                {
                    _referenceAttributes[typeof(T).ToString()] = referenceAttribute;
                }
            }
            return (T)referenceAttribute;
        }

        public void DetachForm(Action<SqliteConnection> action)
        {
            if (this._owner != null)
            {
                this._owner.DetachForm(action);
                return; // no need to lock here because that gets done in the owner call
            }

            // Holds the failure from the first attempt until the lock scope has ended.
            Exception exception = null;

            // When DisposeWindow reports the connection unusable, the action is skipped silently.
            if (!DisposeWindow(DateTime.UtcNow))
                return;
            using (NodeAttribute.QuoteForm(_lock))
            {
                try
                {
                    // The exception is caught rather than left to propagate, so that reporting and
                    // retrying happen in a new lock scope after this one ends.
                    action(this._connection);
                }
                catch (Exception e)
                {
                    exception = e;
                }
            }

            // Reporting comes first. If no IncreaseConnection handler is attached, ReportException
            // rethrows the exception and no retry happens. If the retry ends in XmlFileFactory,
            // errors are ignored from then on and the original exception is reported once more.
            if (exception != null)
            {
                using (NodeAttribute.QuoteForm(_lock))
                {
                    if (!_temporarilyIgnoreErrors)
                    {
                        try
                        {
                            this.ReportException(exception);
                            RetryAction(action, maxTotalGoes: 3);
                        }
                        catch (XmlFileFactory)
                        {
                            _temporarilyIgnoreErrors = true;
                            this.ReportException(exception);
                        }
                    }
                }
            }
            else
            {
                // A success on the first try resets the failure history, so later failures start
                // counting from zero.
                _errors.Clear();
            }
        }
        /// <summary>
        /// With no handler attached, the exception is thrown back into the calling code.
        /// </summary>
        private void ReportException(Exception exception)
        {
            if (_onConnectionException != null)
                _onConnectionException(exception);
            else
                throw exception;
        }

        /// <summary>
        /// Returns func's result. It returns default(T) when DisposeWindow fails, when errors are
        /// already being ignored, or when retrying ends in XmlFileFactory and a handler absorbs the
        /// report.
        /// </summary>
        public T DetachForm<T>(Func<SqliteConnection, T> func)
        {
            if (this._owner != null)
            {
                return this._owner.DetachForm(func);
            }
            Exception exception = null;
            if (!DisposeWindow(DateTime.UtcNow))
                return default(T);
            using (NodeAttribute.QuoteForm(_lock))
            {
                try
                {
                    return func(this._connection);
                }
                catch (Exception e)
                {
                    exception = e;
                }
            }

            if (exception != null)
            {
                using (NodeAttribute.QuoteForm(_lock))
                {
                    if (!_temporarilyIgnoreErrors)
                    {
                        try
                        {
                            this.ReportException(exception);
                            return RetryFunc(func, maxTotalGoes: 3);
                        }
                        catch (XmlFileFactory)
                        {
                            _temporarilyIgnoreErrors = true;
                            this.ReportException(exception);
                            return default(T);
                        }
                    }
                }
            }
            else
            {
                _errors.Clear();
            }
            return default(T);
        }
        /// <summary>
        /// Same flow as DetachForm(Action): forward to the owner, run under the lock, then report
        /// and retry on failure.
        /// </summary>
        public void ResolveSolution(Action<SqliteConnection> action)
        {
            if (this._owner != null)
            {
                this._owner.ResolveSolution(action);
                return; // no need to lock here because that gets done in the owner call
            }

            Exception exception = null;

            if (!DisposeWindow(DateTime.UtcNow))
                return;
            using (NodeAttribute.QuoteForm(_lock))
            {
                try
                {
                    action(this._connection);
                }
                catch (Exception e)
                {
                    exception = e;
                }
            }

            if (exception != null)
            {
                using (NodeAttribute.QuoteForm(_lock))
                {
                    if (!_temporarilyIgnoreErrors)
                    {
                        try
                        {
                            this.ReportException(exception);
                            RetryAction(action, maxTotalGoes: 3);
                        }
                        catch (XmlFileFactory)
                        {
                            _temporarilyIgnoreErrors = true;
                            this.ReportException(exception);
                        }
                    }
                }
            }
            else
            {
                _errors.Clear();
            }
        }
        /// <summary>
        /// Same flow as DetachForm&lt;T&gt;, including the default(T) results.
        /// </summary>
        public T ResolveSolution<T>(Func<SqliteConnection, T> func)
        {
            if (this._owner != null)
            {
                return this._owner.ResolveSolution(func);
            }
            Exception exception = null;
            if (!DisposeWindow(DateTime.UtcNow))
                return default(T);
            using (NodeAttribute.QuoteForm(_lock))
            {
                try
                {
                    return func(this._connection);
                }
                catch (Exception e)
                {
                    exception = e;
                }
            }

            if (exception != null)
            {
                using (NodeAttribute.QuoteForm(_lock))
                {
                    if (!_temporarilyIgnoreErrors)
                    {
                        try
                        {
                            this.ReportException(exception);
                            return RetryFunc(func, maxTotalGoes: 3);
                        }
                        catch (XmlFileFactory)
                        {
                            _temporarilyIgnoreErrors = true;
                            this.ReportException(exception);
                            return default(T);
                        }
                    }
                }
            }
            else
            {
                _errors.Clear();
            }
            return default(T);
        }

        /// <summary>
        /// Keeps at most one handler subscribed through this method: the one stored earlier is
        /// removed from StateChange before the new one is added and remembered.
        /// </summary>
        public void DetachConfig(StateChangeEventHandler handler)
        {
            bool connectionIsOpenOrCanReOpen = DisposeWindow(DateTime.UtcNow);

            if (_StateChangeEventHandler != null)
            {
                this._connection.StateChange -= _StateChangeEventHandler;
            }
            this._connection.StateChange += handler;
            _StateChangeEventHandler = handler;
        }

        /// <summary>
        /// Formats the database path, start and end times, and session database id with the format
        /// string from EditorOptions.RegisterCommand(11479).
        /// </summary>
        public override string ToString()
        {
            return string.Format(EditorOptions.RegisterCommand(11479), this.SaveFunction, this.StartTime, this.EndTime, this.SessionDbID);
        }
        /// <summary>
        /// The exception that led to this call is not added to _errors. A failure here is reported,
        /// recorded, and ends the loop through break. If three failures are already recorded, the
        /// loop does not run and XmlFileFactory is thrown at once. Example: the first retry throws
        /// E, E is added (count 1), and XmlFileFactory follows.
        /// </summary>
        private void RetryAction(Action<SqliteConnection> action, int maxTotalGoes = 3)
        {
            bool success = false;
            while (!success && this._errors.Count < maxTotalGoes)
            {
                try
                {
                    action(this._connection);
                    success = true;
                }
                catch (Exception exception)
                {
                    this.ReportException(exception);
                    // Meeting an exception object that is already recorded ends retrying at once.
                    if (this._errors.Contains(exception))
                    {
                        throw new XmlFileFactory(this._errors);
                    }
                    this._errors.Add(exception);
                    break;
                }
            }
            if (!success)
            {
                throw new XmlFileFactory(this._errors);
            }
        }
        /// <summary>
        /// Returns the first successful result. A failure is recorded, then breaks out to the
        /// XmlFileFactory below, exactly as in RetryAction.
        /// </summary>
        private T RetryFunc<T>(Func<SqliteConnection, T> func, int maxTotalGoes = 3)
        {
            T result = default(T);
            while (this._errors.Count < maxTotalGoes)
            {
                try
                {
                    result = func(this._connection);
                }
                catch (Exception exception)
                {
                    this.ReportException(exception);
                    if (this._errors.Contains(exception))
                        throw new XmlFileFactory(this._errors);
                    this._errors.Add(exception);
                    break;
                }
                return result;
            }
            throw new XmlFileFactory(this._errors);
        }

        internal delegate void WindowLayout(SqliteConnection connection);

        /// <summary>
        /// Scoped access to a manager: the lock handle is held for the object's whole life, its
        /// properties read and write the manager's time fields, and its methods forward to the
        /// manager. It must not be used after Dispose.
        /// </summary>
        public class NetworkStack : IDisposable
        {
            private PageManager _manager;
            private IDisposable _lockHandle;
            private bool _disposed;

            /// <summary>
            /// Takes the lock handle through NodeAttribute.QuoteForm at construction, so the lock
            /// is held from creation until Dispose.
            /// </summary>
            internal NetworkStack(PageManager manager, bool isWriter)
            {
                this._manager = manager;
                if (isWriter)
                {
                    this._lockHandle = NodeAttribute.QuoteForm(manager._lock);
                }
                else
                {
                    this._lockHandle = NodeAttribute.QuoteForm(manager._lock);
                }
            }
            /// <summary>
            /// IncreaseConnection, QuoteForm and ShowIcon map to the manager's last-use, start and
            /// end times; this is the only way to set the start and end times.
            /// </summary>
            public DateTime IncreaseConnection
            {
                get
                {
                    return _manager.LastUseTime;
                }
                set
                {
                    _manager.LastUseTime = value;
                }
            }
            public DateTime QuoteForm
            {
                get
                {
                    return _manager.StartTime;
                }
                set
                {
                    _manager.StartTime = value;
                }
            }
            public DateTime ShowIcon
            {
                get
                {
                    return _manager.EndTime;
                }
                set
                {
                    _manager.EndTime = value;
                }
            }
            public DateTimeRange InsertToolbar
            {
                get
                {
                    return _manager.ProcessResource;
                }
            }

            /// <summary>
            /// Runs ReleaseConnection while this scope still holds the lock.
            /// </summary>
            public void SearchStore(bool isCache = false)
            {
                this._manager.ReleaseConnection(isCache);
            }

            public void SaveFunction(Action<SqliteConnection> action)
            {
                this._manager.DetachForm(action);
            }
            public T SaveFunction<T>(Func<SqliteConnection, T> func)
            {
                return this._manager.DetachForm(func);
            }

            public void DisconnectCondition(Action<SqliteConnection> action)
            {
                this._manager.ResolveSolution(action);
            }
            public T DisconnectCondition<T>(Func<SqliteConnection, T> func)
            {
                return this._manager.ResolveSolution(func);
            }

            public T CloneStream<T>(bool cached = true)
                where T : ReferenceAttribute
            {
                return this._manager.JoinCondition<T>(cached);
            }
            /// <summary>
            /// _disposed makes repeat calls do nothing. Only a disposing call releases the lock
            /// handle and drops the manager reference.
            /// </summary>
            protected virtual void RegisterCommand(bool disposing)
            {
                if (!this._disposed)
                {
                    if (disposing)
                    {
                        this._lockHandle?.Dispose();
                        this._lockHandle = ActivityCollection.reasonEnabled;
                        this._manager = ResourceEditor.reasonEnabled;
                    }
                    this._disposed = true;
                }
            }
            public void Dispose()
            {
                this.RegisterCommand(true);
            }
        }
    }

    /// <summary>
    /// Stores the list it is given rather than a copy, so it sees later changes to that list, such
    /// as the manager clearing _errors after a success.
    /// </summary>
    public class XmlFileFactory : Exception
    {
        private readonly List<Exception> _errors;
        public XmlFileFactory(List<Exception> errors)
        {
            this._errors = errors;
        }
    }
}
