using CoreLib;
using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.Linq;

namespace CoreLib
{
    class ViewLoader : ReferenceAttribute
    {
        public SqliteParameter SessionParam { get; set; }

        public SqliteConnection SelectEmulator { get => connection; set => connection = value; }

        /// <summary>
        /// Picks the minimum-latency sample of every batch belonging to the target.
        /// </summary>
        protected override string IncreaseConnection => "select DbID,SampleSetID, Latency from (select DbID,SampleSetID, Latency,row_number() over(partition by sales.SampleSetID order by sales.Latency) as RANK from Samples as sales inner join SampleSets on SampleSets.DbID=sales.SampleSetID and SampleSets.TargetID=@SessionIDParam ) a where RANK=1;";
        /// <summary>
        /// Picks the minimum-latency sample of every batch belonging to the target.
        /// </summary>
        protected override string RegisterCommand => "select DbID,SampleSetID, Latency from (select DbID,SampleSetID, Latency,row_number() over(partition by sales.SampleSetID order by sales.Latency) as RANK from Samples  as sales inner join SampleSets on SampleSets.DbID=sales.SampleSetID and SampleSets.TargetID=@SessionIDParam ) a where RANK=1;";

        protected override void QuoteForm()
        {
            SessionParam = ReplaceNode("@SessionIDParam", DbType.Int64);
        }
    }
}
