/*
 * Wraps one SqliteCommand on a connection handed to ShowIcon. ShowIcon must run first, because
 * every other member uses the command. ShowIcon picks the SQL text through DisconnectCondition and
 * then calls the subclass hook QuoteForm, where parameters can be added with ReplaceNode. The
 * execute methods pass straight to the command's ExecuteNonQuery, ExecuteReader or ExecuteScalar.
 */
using System;
using System.Data;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
    public abstract class ReferenceAttribute : IDisposable
    {
        #region Fields

        protected SqliteCommand command;
        protected bool disposed;
        protected SqliteConnection connection;
        protected bool useAlternateCommand;

        #endregion
    
        #region Properties

        protected abstract string RegisterCommand { get; }

        #endregion

        #region Abstract Methods

        protected abstract void QuoteForm();

        #endregion

        #region Constructors
        
        protected ReferenceAttribute()
        {
        }

        protected virtual string IncreaseConnection
        {
            get
            {
                return "";
            }
        }

        #endregion

        #region Methods

        public virtual void ShowIcon(SqliteConnection reasonEnabled, bool previousAddress = false)
        {
            connection = reasonEnabled;
            // Subscribing here means a later close of the connection disposes this command and
            // swaps it out through CloneStream.
            connection.StateChange += CloneStream;
            useAlternateCommand = previousAddress;
            command = connection.CreateCommand();
            command.CommandText = DisconnectCondition();
            // Runs after CommandText is set, so the subclass hook can rely on the chosen SQL.
            QuoteForm();
        }

        /// <summary>
        /// For example, with the flag set but the base class's empty IncreaseConnection, the
        /// whitespace check fails and RegisterCommand is returned.
        /// </summary>
        protected string DisconnectCondition()
        {
            if (useAlternateCommand)
            {
                if (!string.IsNullOrWhiteSpace(IncreaseConnection))
                {
                    return IncreaseConnection;
                }
            }
            return RegisterCommand;
        }

        private void CloneStream(object sender, StateChangeEventArgs e)
        {
            if (e.CurrentState == ConnectionState.Closed)
            {
                // Once the connection closes, the command is disposed and replaced by
                // StreamTree.reasonEnabled.
                command?.Dispose();
                command = StreamTree.reasonEnabled;
            }
        }

        public void ProcessResource(SqliteTransaction reasonEnabled)
        {
            command.Transaction = reasonEnabled;
        }

        protected SqliteParameter ReplaceNode(string reasonEnabled, DbType previousAddress)
        {
            SqliteParameter parameter = command.CreateParameter();
            parameter.DbType = previousAddress;
            parameter.ParameterName = reasonEnabled;
            command.Parameters.Add(parameter);
            // The parameter is returned so the caller can set its Value before executing.
            return parameter;
        }

        public virtual int InsertToolbar()
        {
            return command.ExecuteNonQuery();
        }

        public virtual PageEditor SearchStore()
        {
            // The reader is wrapped together with this instance.
            return new ControlConverter(command.ExecuteReader(), this);
        }

        public object ReduceControl()
        {
            return command.ExecuteScalar();
        }

        #region Inherit

        public void Dispose()
        {
            // The disposed flag turns repeated calls, including the one from the finalizer, into
            // no-ops.
            if (!disposed)
            {
                disposed = true;
                command?.Dispose();
                command = StreamTree.reasonEnabled;
                GC.SuppressFinalize(this);
            }
        }
        
        ~ReferenceAttribute()
        {
            Dispose();
        }
        #endregion

        #endregion
    }
}
