using CoreLib;
using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace CoreLib
{
    class GroupConverter : ReferenceAttribute
    {
        public SqliteParameter SessionParam { get; set; }
        public SqliteParameter StartDbIDParam { get; set; }
        public SqliteParameter EndDbIDParam { get; set; }
        public SqliteParameter LimitParam { get; set; }

        protected override string RegisterCommand => "select * from Items where SessionID=@SessionParam and DbID>@StartDbIDParam and DbID<=@EndDbIDParam limit @LimitParam";
        /// <summary>
        /// Takes up to Limit rows after Start and up to Limit rows at or below End, then merges
        /// them ascending. If the ranges overlap, rows can appear twice, because union all keeps
        /// duplicates.
        /// </summary>
        protected override string IncreaseConnection => "select * from (select* from Items where SessionID=@SessionParam and DbID>@StartDbIDParam order by DbID asc limit @LimitParam) " +
    "union all select * from (select *from Items where SessionID=@SessionParam and DbID<=@EndDbIDParam order by DbID desc limit @LimitParam) order by DbID asc";

        protected override void QuoteForm()
        {
            SessionParam = ReplaceNode("@SessionParam", DbType.Int64);
            StartDbIDParam = ReplaceNode("@StartDbIDParam", DbType.Int64);
            EndDbIDParam = ReplaceNode("@EndDbIDParam", DbType.Int64);
            LimitParam = ReplaceNode("@LimitParam", DbType.Int32);
        }
    }
}
