using CoreLib;
using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.Linq;

namespace CoreLib
{
    class AssemblyTable : ReferenceAttribute
    {
        public SqliteParameter SessionParam { get; set; }

        public SqliteConnection SelectEmulator { get => connection; set => connection = value; }

        /// <summary>
        /// row_number ranks each batch's samples by latency; RANK=1 keeps one lowest-latency sample
        /// per batch for the target.
        /// </summary>
        protected override string IncreaseConnection => "select DbID,SampleSetID, Latency from (select DbID,SampleSetID, Latency,row_number() over(partition by sales.SampleSetID order by sales.Latency) as RANK from Samples as sales inner join SampleSets on SampleSets.DbID=sales.SampleSetID and SampleSets.TargetID=@SessionIDParam ) a where RANK=1;";
        /// <summary>
        /// Same lowest-per-batch pick, but filtered by batch Time after the bound value rather than
        /// by target.
        /// </summary>
        protected override string RegisterCommand => "select DbID,SampleSetID, Latency from (select DbID,SampleSetID, Latency,row_number() over(partition by sales.SampleSetID order by sales.Latency) as RANK from Samples as sales inner join SampleSets on SampleSets.DbID=sales.SampleSetID and SampleSets.Time>@SessionIDParam ) a where RANK=1;";

        protected override void QuoteForm()
        {
            // The SQL uses @SessionIDParam, so this name must match it rather than the property
            // name.
            SessionParam = ReplaceNode("@SessionIDParam", DbType.Int64);
        }
    }
}
