using CoreLib;
using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace CoreLib
{
    class BitmapService : ReferenceAttribute
    {
        public SqliteParameter SessionParam { get; set; }
        public SqliteParameter Timestamp { get; set; }

        protected override string IncreaseConnection => @"select Value from Items where SessionID=@SessionParam and Timestamp=(select Max(Timestamp) from Items where SessionID=@SessionParam and Timestamp<=@Timestamp);";
        /// <summary>
        /// Without a timestamp bound, this returns the session's newest item.
        /// </summary>
        protected override string RegisterCommand => @"select Value from Items where SessionID=@SessionParam and Timestamp=(select Max(Timestamp) from Items where SessionID=@SessionParam);";

        protected override void QuoteForm()
        {
            SessionParam = ReplaceNode("@SessionParam", DbType.Int64);
            Timestamp = ReplaceNode("@Timestamp", DbType.Int64);
        }

        public override PageEditor SearchStore()
        {
            // useAlternateCommand switches to the time-bounded query; the base call then runs whatever
            // CommandText holds.
            if (useAlternateCommand)
                command.CommandText = IncreaseConnection;
            return base.SearchStore();
        }
    }
}
