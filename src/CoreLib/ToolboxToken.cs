using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace CoreLib
{
    public partial class ToolboxToken
    {
        public ToolboxToken()
        {
        }

        private static Task reasonEnabled = DatabaseInvoker.reasonEnabled;
        public static BlockingCollection<string> abg = new BlockingCollection<string>();
        private static object abh = new object();

        /// <summary>
        /// Returns true when no file exists at the path, so a missing database counts as acceptable
        /// and only an existing file is opened and checked.
        /// </summary>
        public bool RegisterCommand<TProvider>(string databasePath, AddinInvoker onError = null)
            where TProvider : ISQLite3Provider, new()
        {
            if (!File.Exists(databasePath))
            {
                return true;
            }

            // The provider is set before the connection is made, so the connection built next uses
            // this TProvider.
            PaneProvider.ListRegistry = new TProvider();
            var isValid = false;

            try
            {
                using (var connection = PaneProvider.AttachView(databasePath, false))
                {
                    using (var command = connection.CreateCommand())
                    {
                        connection.Open();
                        command.CommandText = EditorOptions.RegisterCommand(55378);
                        using (var reader = command.ExecuteReader())
                        {
                            // An empty result leaves isValid false; only a first row whose first
                            // column matches the expected value marks the file valid.
                            if (reader.Read())
                            {
                                if (DomainLayout.RegisterCommand(reader.GetString(0), EditorOptions.RegisterCommand(55417)))
                                {
                                    isValid = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(55422), ex.Message));
                if (onError != null)
                {
                    onError(ex);
                }
            }

            return isValid;
        }

        private void IncreaseConnection()
        {
            // LongRunning asks the scheduler for a dedicated thread rather than a pool thread.
            reasonEnabled = Task.Factory.StartNew(SearchStore, TaskCreationOptions.LongRunning);
        }

        private void InsertToolbar(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            // The background task is started only while the shared field is null, so repeated
            // calls with an existing file do not start a second one.
            if (ToolboxToken.reasonEnabled == null)
            {
                IncreaseConnection();
            }
        }

        private void SearchStore()
        {
            QuoteForm();
        }
    }
}
