/*
 * Provides the ReferenceAttribute base with a command string and three Int64 parameters: a start
 * time, an end time and a session id. Each is keyed through EditorOptions.RegisterCommand.
 */
using System;
using Microsoft.Data.Sqlite;
using System.Data;

namespace CoreLib
{
    public class ViewOptions : ReferenceAttribute
    {
        public ViewOptions()
        {
        }

        public SqliteParameter StartTime { get; set; }

        public SqliteParameter EndTime { get; set; }

        public SqliteParameter SessionDbID { get; set; }

        /// <summary>
        /// Sets all three properties in the same order as PluginProvider and XmlFileStack; only the
        /// command number in RegisterCommand differs.
        /// </summary>
        protected override void QuoteForm()
        {
            this.StartTime = ReplaceNode(EditorOptions.RegisterCommand(34601), DbType.Int64);
            this.EndTime = ReplaceNode(EditorOptions.RegisterCommand(34622), DbType.Int64);
            this.SessionDbID = ReplaceNode(EditorOptions.RegisterCommand(15417), DbType.Int64);
        }

        protected override string RegisterCommand
        {
            get
            {
                return EditorOptions.RegisterCommand(42950);
            }
        }
    }
}
