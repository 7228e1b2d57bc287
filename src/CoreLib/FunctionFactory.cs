/*
 * Provides the ReferenceAttribute base with a command string and one String session id parameter,
 * and exposes the inherited connection through SelectEmulator.
 */
using Microsoft.Data.Sqlite;
using System.Data;

namespace CoreLib
{
    public class FunctionFactory : ReferenceAttribute
    {
        public FunctionFactory()
        {
        }

        /// <summary>
        /// Returns the looked-up command text, so printing this object shows that command rather
        /// than the type name.
        /// </summary>
        public override string ToString()
        {
            return this.RegisterCommand;
        }

        protected override void QuoteForm()
        {
            this.SessionID = ReplaceNode(EditorOptions.RegisterCommand(15673), DbType.String);
        }

        public SqliteParameter SessionID { get; set; }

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
                return EditorOptions.RegisterCommand(40988);
            }
        }
    }
}
