using CoreLib;
using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.Linq;

namespace CoreLib
{
    class AddinTree : ReferenceAttribute
    {
        public SqliteParameter SessionDbID { get; set; }
        public SqliteParameter StartDate { get; set; }
        public SqliteParameter EndDate { get; set; }

        protected override string RegisterCommand => "select DbID,StartDate,EndDate,Type,Value from Sessions where SessionDbID=@IDParam and ((StartDate>=@StartDate and StartDate< @EndDate) or (EndDate>@StartDate and EndDate<@EndDate) or (StartDate<@StartDate and EndDate>=@EndDate))";

        protected override void QuoteForm()
        {
            SessionDbID = ReplaceNode("@IDParam", DbType.Int32);
            StartDate = ReplaceNode("@StartDate", DbType.Int64);
            EndDate = ReplaceNode("@EndDate", DbType.Int64);
        }
    }
}
