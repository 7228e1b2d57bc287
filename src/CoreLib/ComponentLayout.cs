/*
 * Supplies the ReferenceAttribute base with a command string and six parameters. The id and host
 * id are Int32; the IP, DNS name and description are String; the update number is Int64. Each
 * parameter comes from ReplaceNode under a key looked up in EditorOptions.RegisterCommand.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data;

namespace CoreLib
{
    public class ComponentLayout : ReferenceAttribute
    {
        public ComponentLayout()
        {
        }

        public SqliteParameter IDParam { get; set; }

        public SqliteParameter IPParam { get; set; }

        public SqliteParameter DNSParam { get; set; }

        public SqliteParameter DescriptionParam { get; set; }

        public SqliteParameter HostIDParam { get; set; }

        public SqliteParameter UpdateNumber { get; set; }

        protected override string RegisterCommand
        {
            get
            {
                return EditorOptions.RegisterCommand(36252);
            }
        }

        /// <summary>
        /// QuoteForm is the only code in this class that sets these six properties, so all of them
        /// are null until it has run.
        /// </summary>
        protected override void QuoteForm()
        {
            this.IDParam = ReplaceNode(EditorOptions.RegisterCommand(16229), DbType.Int32);
            this.IPParam = ReplaceNode(EditorOptions.RegisterCommand(36122), DbType.String);
            this.DNSParam = ReplaceNode(EditorOptions.RegisterCommand(36129), DbType.String);
            this.DescriptionParam = ReplaceNode(EditorOptions.RegisterCommand(36138), DbType.String);
            this.HostIDParam = ReplaceNode(EditorOptions.RegisterCommand(16674), DbType.Int32);
            this.UpdateNumber = ReplaceNode(EditorOptions.RegisterCommand(35039), DbType.Int64);
        }
    }
}
