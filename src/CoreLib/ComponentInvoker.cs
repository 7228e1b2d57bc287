using CoreLib;
using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.Linq;

namespace CoreLib
{
    class ComponentInvoker : ReferenceAttribute
    {
        public SqliteParameter IDParam { get; set; }
        public SqliteParameter CommentIDParam { get; set; }
        public SqliteParameter ContentsParam { get; set; }
        public SqliteParameter UpdateNumberParam { get; set; }
        public SqliteParameter DeletedParam { get; set; }
        public SqliteParameter DateParam { get; set; }

        /// <summary>
        /// Selects comments whose start or end falls in the window and whose UpdateNumber exceeds
        /// the given one, oldest update first. A comment that fully spans the window, with its
        /// start before it and end after it, is not matched.
        /// </summary>
        protected override string RegisterCommand { get { return @"select DbID,Value,Type,BeginDate,EndDate from Comments where SessionID=@IDParam and ((BeginDate>=@CommentIDParam and BeginDate< @ContentsParam) or (EndDate>@CommentIDParam and EndDate<@ContentsParam)) and UpdateNumber>@UpdateNumberParam order by UpdateNumber asc"; } }

        protected override void QuoteForm()
        {
            IDParam = ReplaceNode("@IDParam", DbType.Int32);
            CommentIDParam = ReplaceNode("@CommentIDParam", DbType.Int64);
            // Bound as a string, yet compared against the integer dates, so SQLite's type affinity
            // decides the comparison.
            ContentsParam = ReplaceNode("@ContentsParam", DbType.String);
            UpdateNumberParam = ReplaceNode("@UpdateNumberParam", DbType.Int64);
            DeletedParam = ReplaceNode("@DeletedParam", DbType.Int32);
            DateParam = ReplaceNode("@DateParam", DbType.Int64);
        }
    }
}
