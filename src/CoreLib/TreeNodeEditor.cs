/*
 * Supplies the ReferenceAttribute base with a command string and a single Int64 session id
 * parameter.
 */
using System;
using Microsoft.Data.Sqlite;
using System.Data;

namespace CoreLib
{
    public class TreeNodeEditor : ReferenceAttribute
    {
        public TreeNodeEditor()
        {
        }

        public SqliteParameter SessionDbID { get; set; }

        /// <summary>
        /// PaneHelper and WindowManager use the same key and type; only the RegisterCommand number
        /// differs.
        /// </summary>
        protected override void QuoteForm()
        {
            this.SessionDbID = ReplaceNode(EditorOptions.RegisterCommand(15417), DbType.Int64);
        }

        protected override string RegisterCommand
        {
            get
            {
                return EditorOptions.RegisterCommand(45465);
            }
        }
    }
}
