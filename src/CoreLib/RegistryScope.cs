/*
 * Provides the ReferenceAttribute base with a command string and one String session id parameter.
 */
using Microsoft.Data.Sqlite;
using System.Data;

namespace CoreLib
{
    public class RegistryScope : ReferenceAttribute
    {
        public RegistryScope()
        {
        }

        public SqliteParameter SessionID { get; set; }

        /// <summary>
        /// This session key is typed String, unlike the Int64 session key used by PaneHelper and
        /// similar classes.
        /// </summary>
        protected override void QuoteForm()
        {
            this.SessionID = ReplaceNode(EditorOptions.RegisterCommand(15673), DbType.String);
        }

        protected override string RegisterCommand
        {
            get
            {
                return EditorOptions.RegisterCommand(44814);
            }
        }
    }
}
