/*
 * Supplies the ReferenceAttribute base with a command string and three Int64 parameters: a session
 * id, a start time and an end time. Each one is keyed by an EditorOptions.RegisterCommand lookup.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data;

namespace CoreLib
{
    public class ActivatorCollection : ReferenceAttribute
    {
        public ActivatorCollection()
        {
        }

        public SqliteParameter SessionDbID { get; set; }

        public SqliteParameter StartTime { get; set; }

        public SqliteParameter EndTime { get; set; }

        /// <summary>
        /// This is the only code in the class that fills these properties, so they hold null until
        /// it runs.
        /// </summary>
        protected override void QuoteForm()
        {
            this.SessionDbID = ReplaceNode(EditorOptions.RegisterCommand(15417), DbType.Int64);
            this.StartTime = ReplaceNode(EditorOptions.RegisterCommand(34601), DbType.Int64);
            this.EndTime = ReplaceNode(EditorOptions.RegisterCommand(34622), DbType.Int64);
        }

        protected override string RegisterCommand
        {
            get
            {
                return EditorOptions.RegisterCommand(46189);
            }
        }
    }
}
