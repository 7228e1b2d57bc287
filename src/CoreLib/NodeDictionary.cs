/*
 * Supplies the ReferenceAttribute base with a command string and two Int64 parameters, an id and a
 * last hub sample set id. Both are keyed through EditorOptions.RegisterCommand.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data;

namespace CoreLib
{
    public class NodeDictionary : ReferenceAttribute
    {
        public NodeDictionary()
        {
        }

        public SqliteParameter IDParam { get; set; }

        public SqliteParameter LastHubSampleSetIDParam { get; set; }

        protected override string RegisterCommand
        {
            get
            {
                return EditorOptions.RegisterCommand(36596);
            }
        }

        /// <summary>
        /// The id key here differs from the one ComponentLayout, ClientStream and MemoryHelper use,
        /// and it is typed Int64.
        /// </summary>
        protected override void QuoteForm()
        {
            this.IDParam = ReplaceNode(EditorOptions.RegisterCommand(36748), DbType.Int64);
            this.LastHubSampleSetIDParam = ReplaceNode(EditorOptions.RegisterCommand(36755), DbType.Int64);
        }
    }
}
