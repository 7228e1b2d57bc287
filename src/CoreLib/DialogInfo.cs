/*
 * Provides the ReferenceAttribute base with a command string and four parameters: Int64 start and
 * end dates, an Int32 host id and an Int64 session id. It also exposes the inherited connection
 * for reading and replacing.
 */
using Microsoft.Data.Sqlite;
using System.Data;

namespace CoreLib
{
    public class DialogInfo : ReferenceAttribute
    {
        public DialogInfo()
        {
        }

        public SqliteParameter StartDateParam { get; set; }

        public SqliteParameter EndDataParam { get; set; }

        public SqliteParameter HostDbIDParam { get; set; }

        public SqliteParameter SessionDbIDParam { get; set; }

        /// <summary>
        /// Reads and writes the inherited connection field directly, so a value assigned here
        /// replaces the field the base class shares.
        /// </summary>
        public SqliteConnection SelectEmulator
        {
            get
            {
                return connection;
            }
            set
            {
                connection = value;
            }
        }

        protected override string RegisterCommand
        {
            get
            {
                return EditorOptions.RegisterCommand(37623);
            }
        }

        /// <summary>
        /// Sets all four parameter properties; each stays null until this has run.
        /// </summary>
        protected override void QuoteForm()
        {
            this.StartDateParam = ReplaceNode(EditorOptions.RegisterCommand(35546), DbType.Int64);
            this.EndDataParam = ReplaceNode(EditorOptions.RegisterCommand(35567), DbType.Int64);
            this.HostDbIDParam = ReplaceNode(EditorOptions.RegisterCommand(40503), DbType.Int32);
            this.SessionDbIDParam = ReplaceNode(EditorOptions.RegisterCommand(15417), DbType.Int64);
        }
    }
}
