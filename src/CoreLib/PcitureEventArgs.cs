using Microsoft.Data.Sqlite;
using System;

namespace CoreLib
{
    /// <summary>
    /// Base for single-row inserts; each subclass supplies the insert SQL and binds its parameters
    /// in QuoteForm.
    /// </summary>
    public abstract class PcitureEventArgs : ReferenceAttribute
    {
        public virtual int SaveFunction()
        {
            int affected = InsertToolbar();
            // Zero rows changed counts as a failure, so a silent no-op insert surfaces as an
            // exception naming the subclass.
            if (affected < 1)
                throw new Exception(string.Format("{0}: {1}", GetType().Name, affected));
            return AspectTable.RegisterCommand(connection);
        }

        public long SearchProcess()
        {
            int affected = InsertToolbar();
            if (affected < 1)
                throw new Exception(string.Format("{0}: {1}", GetType().Name, affected));
            return AspectTable.IncreaseConnection(connection);
        }
    }
}
