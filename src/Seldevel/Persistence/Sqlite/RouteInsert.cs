/*
 * Gives its PcitureEventArgs base a command string and two Int64 parameters, popularity and route
 * id. It uses the same ReplaceNode and EditorOptions lookups as the ReferenceAttribute classes.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data;
using CoreLib;

namespace Seldevel.Persistence.Sqlite
{
    public class RouteInsert : PcitureEventArgs
    {
        public RouteInsert()
        {
        }

        public SqliteParameter PopularityParam { get; set; }

        public SqliteParameter RouteIDParam { get; set; }

        protected override string RegisterCommand => EditorOptions.RegisterCommand(36885);

        /// <summary>
        /// Calls ReplaceNode through base explicitly. The keys match MemoryHelper's popularity key
        /// and ActivatorSerializer's route id key.
        /// </summary>
        protected override void QuoteForm()
        {
            this.PopularityParam = base.ReplaceNode(EditorOptions.RegisterCommand(37029), DbType.Int64);
            this.RouteIDParam = base.ReplaceNode(EditorOptions.RegisterCommand(37052), DbType.Int64);
        }
    }
}
