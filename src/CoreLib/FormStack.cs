/*
 * Supplies the ReferenceAttribute base with a command string and three Int32 parameters for route,
 * host and hop. Each is keyed by an EditorOptions.RegisterCommand lookup.
 */
using Microsoft.Data.Sqlite;
using System.Data;

namespace CoreLib
{
    public class FormStack : ReferenceAttribute
    {
        public FormStack()
        {
        }

        public SqliteParameter RouteParam { get; set; }

        public SqliteParameter HostParam { get; set; }

        public SqliteParameter HopParam { get; set; }

        protected override string RegisterCommand
        {
            get
            {
                return EditorOptions.RegisterCommand(37461);
            }
        }

        /// <summary>
        /// The route key here differs from the route id key used by ClientStream,
        /// ActivatorSerializer and RouteInsert.
        /// </summary>
        protected override void QuoteForm()
        {
            this.RouteParam = ReplaceNode(EditorOptions.RegisterCommand(28161), DbType.Int32);
            this.HostParam = ReplaceNode(EditorOptions.RegisterCommand(37603), DbType.Int32);
            this.HopParam = ReplaceNode(EditorOptions.RegisterCommand(37614), DbType.Int32);
        }
    }
}
