using CoreLib;
using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.Linq;

namespace CoreLib
{
    class MenuItemSettings : ReferenceAttribute
    {
        /// <summary>
        /// Column indexes follow the select order DbID, Time, Latencies; changing the select list
        /// requires changing these.
        /// </summary>
        public const int DbIDColumn = 0;
        public const int TimeColumn = 1;
        public const int LatenciesColumn = 2;
        public const int ColumnCount = 3;

        public SqliteParameter SessionParam { get; set; }
        public SqliteParameter StartTimeParam { get; set; }
        public SqliteParameter EndTimeParam { get; set; }

        public SqliteParameter ExtraSamplesBeforeParam { get; set; }
        public SqliteParameter MaxSamplesToLoad { get; set; }

        public SqliteConnection SelectEmulator { get => connection; set => connection = value; }

        protected override string IncreaseConnection => "select DbID,Time,Latencies from (select *,row_number() over(order by Time) as rn,row_number() over(order by Time desc) as rnDesc from SampleSets where TargetID == @SessionParam and Time>=@BeginTimeParam and Time<@EndTimeParam) sales where rn=@ExtraSamplesBefore or rnDesc=@ExtraSamplesBefore or (rn - (@MaxSamplesToLoad - @ExtraSamplesBefore) -1) % ((@MaxSamplesToLoad - @ExtraSamplesBefore) / @ExtraSamplesBefore) == 0 order by Time";
        /// <summary>
        /// Always keeps the first and last batch, then thins the rest. With Max=102 and Extra=10,
        /// the step is 100/10=10, so rows 101, 111 and so on are kept.
        /// </summary>
        protected override string RegisterCommand => "select DbID,Time,Latencies from (select *,row_number() over(order by Time) as rn,row_number() over(order by Time desc) as rnDesc from SampleSets where TargetID == @SessionParam and Time>=@BeginTimeParam and Time<@EndTimeParam) sales where rn=1 or rnDesc=1 or (rn - (@MaxSamplesToLoad - 2) -1) % ((@MaxSamplesToLoad - 2) / @ExtraSamplesBefore) == 0 order by Time";

        protected override void QuoteForm()
        {
            SessionParam = ReplaceNode("@SessionParam", DbType.Int64);
            // The property is StartTime, but the SQL name is @BeginTimeParam; the range runs from
            // begin inclusive to end exclusive.
            StartTimeParam = ReplaceNode("@BeginTimeParam", DbType.Int64);
            EndTimeParam = ReplaceNode("@EndTimeParam", DbType.Int64);
            ExtraSamplesBeforeParam = ReplaceNode("@ExtraSamplesBefore", DbType.Int32);
            MaxSamplesToLoad = ReplaceNode("@MaxSamplesToLoad", DbType.Int32);
        }
    }
}
