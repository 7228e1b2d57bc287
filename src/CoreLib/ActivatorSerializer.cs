/*
 * Provides the ReferenceAttribute base with a command string and two Int64 parameters, a session
 * id and a route id, both keyed through EditorOptions.RegisterCommand.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
    internal class ActivatorSerializer : ReferenceAttribute
    {
        public ActivatorSerializer()
        {
        }

        public SqliteParameter SessionParam { get; set; }

        public SqliteParameter RouteIDParam { get; set; }

        /// <summary>
        /// The command text is fetched from EditorOptions by number each time this property is
        /// read.
        /// </summary>
        protected override string RegisterCommand
        {
            get
            {
                return EditorOptions.RegisterCommand(36794);
            }
        }

        // Session and route ids under the keys the sibling queries bind them by.
        protected override void QuoteForm()
        {
            this.SessionParam = ReplaceNode(EditorOptions.RegisterCommand(15417), DbType.Int64);
            this.RouteIDParam = ReplaceNode(EditorOptions.RegisterCommand(37052), DbType.Int64);
        }
    }
}
