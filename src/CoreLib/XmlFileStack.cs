/*
 * Supplies the ReferenceAttribute base with a command string and three Int64 parameters: a start
 * time, an end time and a session id. Each is keyed through EditorOptions.RegisterCommand.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data;

namespace CoreLib
{
    public class XmlFileStack : ReferenceAttribute
    {
        public XmlFileStack()
        {
        }

        public SqliteParameter StartTime { get; set; }

        public SqliteParameter EndTime { get; set; }

        public SqliteParameter SessionDbID { get; set; }

        /// <summary>
        /// The keys and types match ViewOptions and PluginProvider, so the RegisterCommand number
        /// is what tells the three classes apart.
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
                return EditorOptions.RegisterCommand(45128);
            }
        }
    }
}
