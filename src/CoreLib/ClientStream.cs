/*
 * Hands the ReferenceAttribute base a command string and two Int32 parameters, an id and a route
 * id, keyed through EditorOptions.RegisterCommand.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data;

namespace CoreLib
{
    public class ClientStream : ReferenceAttribute
    {
        public ClientStream()
        {
        }

        public SqliteParameter IDParam { get; set; }

        public SqliteParameter RouteIDParam { get; set; }

        protected override string RegisterCommand
        {
            get
            {
                return EditorOptions.RegisterCommand(37069);
            }
        }

        /// <summary>
        /// The route id key is the same one ActivatorSerializer and RouteInsert use, but here it is
        /// typed Int32 rather than Int64.
        /// </summary>
        protected override void QuoteForm()
        {
            this.IDParam = ReplaceNode(EditorOptions.RegisterCommand(16229), DbType.Int32);
            this.RouteIDParam = ReplaceNode(EditorOptions.RegisterCommand(37052), DbType.Int32);
        }
    }
}
