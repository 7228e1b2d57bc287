/*
 * Hands the ReferenceAttribute base a command string and Int64 start and end time parameters.
 * SelectEmulator exposes the inherited connection for reading or replacement.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data;

namespace CoreLib
{
    public class ImageHelper : ReferenceAttribute
    {
        public ImageHelper()
        {
        }

        /// <summary>
        /// These use the same keys and types for start and end time as ActivatorCollection,
        /// PluginProvider and the other time-ranged classes.
        /// </summary>
        protected override void QuoteForm()
        {
            this.StartTime = ReplaceNode(EditorOptions.RegisterCommand(34601), DbType.Int64);
            this.EndTime = ReplaceNode(EditorOptions.RegisterCommand(34622), DbType.Int64);
        }

        public SqliteParameter StartTime { get; set; }

        public SqliteParameter EndTime { get; set; }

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
                return EditorOptions.RegisterCommand(40522);
            }
        }
    }
}
