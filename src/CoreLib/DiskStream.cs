using System.Data;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
    /// <summary>
    /// Connection whose command creation, transaction start and close are serialized on one lock,
    /// so threads sharing it do not interleave these calls.
    /// </summary>
    public class DiskStream : SqliteConnection
    {
        private object syncRoot = new object();

        public DiskStream(string connectionString) : base(connectionString)
        {
        }

        public override SqliteCommand CreateCommand()
        {
            lock (syncRoot)
            {
                return base.CreateCommand();
            }
        }

        public override SqliteTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            lock (syncRoot)
            {
                // While a transaction is already open, no second one is begun.
                return Transaction != null ? ConfigStream.reasonEnabled : base.BeginTransaction(isolationLevel);
            }
        }

        public override void Close()
        {
            lock (syncRoot)
            {
                // An open transaction is disposed before the base close, and the field is reset.
                if (Transaction != null)
                {
                    Transaction.Dispose();
                    Transaction = ConfigStream.reasonEnabled;
                }

                base.Close();
            }
        }

        public SqliteTransaction RegisterCommand()
        {
            return Transaction;
        }
    }
}
