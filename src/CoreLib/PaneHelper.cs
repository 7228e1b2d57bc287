/*
 * Gives the ReferenceAttribute base a command string and a single Int64 session id parameter.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data;

namespace CoreLib
{
    public class PaneHelper : ReferenceAttribute
    {
        public PaneHelper()
        {
        }

        public SqliteParameter SessionDbID { get; set; }

        /// <summary>
        /// Uses the same session key and Int64 type as ActivatorCollection and WindowManager; the
        /// property is null until this runs.
        /// </summary>
        protected override void QuoteForm()
        {
            this.SessionDbID = ReplaceNode(EditorOptions.RegisterCommand(15417), DbType.Int64);
        }

        protected override string RegisterCommand
        {
            get
            {
                return EditorOptions.RegisterCommand(44960);
            }
        }
    }
}
