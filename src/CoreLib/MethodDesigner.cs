/*
 * Provides the ReferenceAttribute base with a command string and a String session id parameter,
 * and exposes the inherited connection as SelectEmulator.
 */
using Microsoft.Data.Sqlite;
using System.Data;

namespace CoreLib
{
    public class MethodDesigner : ReferenceAttribute
    {
        public MethodDesigner()
        {
        }

        public SqliteParameter SessionID { get; set; }

        /// <summary>
        /// The getter and setter go straight to the base's connection field, so a value set here is
        /// the one the base class holds.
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

        protected override void QuoteForm()
        {
            this.SessionID = ReplaceNode(EditorOptions.RegisterCommand(15673), DbType.String);
        }

        protected override string RegisterCommand
        {
            get
            {
                return EditorOptions.RegisterCommand(41864);
            }
        }
    }
}
