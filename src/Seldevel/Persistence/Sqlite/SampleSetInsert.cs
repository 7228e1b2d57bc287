using CoreLib;
using Microsoft.Data.Sqlite;
using System;
using System.Data;

namespace Seldevel.Persistence.Sqlite
{
    /// <summary>
    /// Writes one timed batch of latency samples for a target, with the latencies stored as a
    /// single binary blob.
    /// </summary>
    public class SampleSetInsert : PcitureEventArgs
    {

        public SqliteParameter RouteParam { get; set; }

        public SqliteParameter DateTimeParam { get; set; }
        public SqliteParameter LatenciesParam { get; set; }

        /// <summary>
        /// TargetID gets the value bound to RouteParam, so the route parameter carries the target's
        /// ID.
        /// </summary>
        protected override string RegisterCommand => @"insert into SampleSets(TargetID,Time,Latencies) values (@RouteParam,@DateTimeParam,@LatenciesParam)";

        protected override void QuoteForm()
        {
            RouteParam = ReplaceNode("@RouteParam", DbType.Int32);
            // Time is bound as Int64; every reader compares Time numerically, so the same encoding
            // must be used everywhere.
            DateTimeParam = ReplaceNode("@DateTimeParam", DbType.Int64);
            LatenciesParam = ReplaceNode("@LatenciesParam", DbType.Binary);
        }

    }
}
