/*
 * Hands the ReferenceAttribute base a command string and a single Int64 session id parameter.
 */
using System;
using Microsoft.Data.Sqlite;
using System.Data;

namespace CoreLib
{
    public class WindowManager : ReferenceAttribute
    {
        public WindowManager()
        {
        }

        public SqliteParameter SessionDbID { get; set; }

        /// <summary>
        /// PaneHelper and TreeNodeEditor use the same key and type; the property is null until this
        /// runs.
        /// </summary>
        protected override void QuoteForm()
        {
            this.SessionDbID = ReplaceNode(EditorOptions.RegisterCommand(15417), DbType.Int64);
        }

        protected override string RegisterCommand
        {
            get
            {
                return EditorOptions.RegisterCommand(45342);
            }
        }
    }
}
