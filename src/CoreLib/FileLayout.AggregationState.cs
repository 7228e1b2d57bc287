using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Utils;

namespace CoreLib
{
    public partial class FileLayout
    {
        /// <summary>
        /// Aggregation state of the session's files (only of generator when one is given): each
        /// entry resumes after the last representative bucket already stored in that file, or at
        /// the file's start when none is stored. Completion is left false so the next pass decides.
        /// </summary>
        public ActivityScope ShowIcon(long sessionDbID, TimeSpan bucketSize, PageManager generator)
        {
            var dataBases = new ActivityScope();
            IEnumerable<PageManager> generators = generator != null ? new[] { generator } : generatorProvider.DetachTreeNode(settings.SessionID);
            foreach (var page in generators)
            {
                DateTime start, end;
                using (var networkStack = page.CloneStream())
                {
                    start = networkStack.QuoteForm;
                    end = networkStack.ShowIcon;
                }
                object lastBucket = page.DetachForm(connection =>
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT MAX([StartTime]) FROM [Outline] WHERE [SessionDbID]=@SessionDbID;";
                        command.Parameters.AddWithValue("@SessionDbID", sessionDbID);
                        return command.ExecuteScalar();
                    }
                });
                DateTime aggregationEnd = lastBucket == null || lastBucket == DBNull.Value ? start : EmulatorProviderSelectionType.SearchStore(Convert.ToInt64(lastBucket));
                dataBases.Add(new GroupTree()
                {
                    AggregationStart = start,
                    AggregationEnd = aggregationEnd,
                    BucketSize = bucketSize,
                    AggregationComplete = false,
                    SampleSetEnd = end,
                    DataBasePath = page.SaveFunction
                });
            }
            return dataBases;
        }
    }
}
