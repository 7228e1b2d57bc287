using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
    public partial class PageManager
    {
        /// <summary>
        /// Makes the connection usable: recreates it after a release and opens it when closed.
        /// Returns false when the file of a read-only page is gone or the open fails.
        /// </summary>
        public bool DisposeWindow(DateTime now)
        {
            if (this._owner != null)
                return this._owner.DisposeWindow(now);

            lock (this._connectionAccessLock)
            {
                try
                {
                    if (this._connection == null)
                    {
                        if (!this.SearchStore && this._type == DomainStream.previousAddress && !File.Exists(this.SaveFunction))
                            return false;
                        bool createIfRequired = this._type == DomainStream.reasonEnabled && !this.SearchStore && !File.Exists(this.SaveFunction);
                        this._connection = PaneProvider.AttachView(this.SaveFunction, createIfRequired);
                        if (this._StateChangeEventHandler != null)
                            this._connection.StateChange += this._StateChangeEventHandler;
                    }
                    if (this._connection.State != System.Data.ConnectionState.Open)
                    {
                        if (this._connection.State != System.Data.ConnectionState.Closed)
                            this._connection.Close();
                        this._connection.Open();
                    }
                    this.LastUseTime = now;
                    return true;
                }
                catch (Exception exception)
                {
                    this._onConnectionException?.Invoke(exception);
                    return false;
                }
            }
        }

        /// <summary>
        /// True while this page holds an open connection, so the pool's cleanup may close it.
        /// </summary>
        public bool ReplaceNode()
        {
            if (this._owner != null)
                return false;
            SqliteConnection connection = this._connection;
            return connection != null && connection.State == System.Data.ConnectionState.Open;
        }
    }
}
