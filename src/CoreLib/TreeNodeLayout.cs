/*
 * Gives the ReferenceAttribute base a command string and three parameters: Int64 start and end
 * times and a String session id. Each is keyed through EditorOptions.RegisterCommand.
 */
using System;
using System.Data;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
    public class TreeNodeLayout : ReferenceAttribute
    {
        public TreeNodeLayout()
        {
        }

        /// <summary>
        /// Combines the time keys used by ImageHelper with the String session key of RegistryScope
        /// rather than the Int64 one. The properties stay null until this runs.
        /// </summary>
        protected override void QuoteForm()
        {
            this.StartTime = this.ReplaceNode(EditorOptions.RegisterCommand(34601), DbType.Int64);
            this.EndTime = this.ReplaceNode(EditorOptions.RegisterCommand(34622), DbType.Int64);
            this.SessionID = this.ReplaceNode(EditorOptions.RegisterCommand(15673), DbType.String);
        }

        public SqliteParameter StartTime { get; set; }

        public SqliteParameter EndTime { get; set; }

        public SqliteParameter SessionID { get; set; }

        protected override string RegisterCommand
        {
            get
            {
                return EditorOptions.RegisterCommand(42642);
            }
        }
    }
}
