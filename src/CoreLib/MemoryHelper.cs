/*
 * Gives the ReferenceAttribute base a command string and two Int32 parameters, an id and a
 * popularity value, keyed through EditorOptions.RegisterCommand.
 */
using Microsoft.Data.Sqlite;
using System.Data;

namespace CoreLib
{
    public class MemoryHelper : ReferenceAttribute
    {
        public MemoryHelper()
        {
        }

        public SqliteParameter IDParam { get; set; }

        public SqliteParameter PopularityParam { get; set; }

        protected override string RegisterCommand
        {
            get
            {
                return EditorOptions.RegisterCommand(37259);
            }
        }

        /// <summary>
        /// RouteInsert shares the popularity key but types it Int64 instead of Int32.
        /// </summary>
        protected override void QuoteForm()
        {
            this.IDParam = ReplaceNode(EditorOptions.RegisterCommand(16229), DbType.Int32);
            this.PopularityParam = ReplaceNode(EditorOptions.RegisterCommand(37029), DbType.Int32);
        }
    }
}
