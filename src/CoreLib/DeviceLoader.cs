using CoreLib;
using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.Linq;

namespace CoreLib
{
    class DeviceLoader : ReferenceAttribute
    {
        public SqliteParameter IDParam { get; set; }
        public SqliteParameter CommentIDParam { get; set; }
        public SqliteParameter UpdateNumberParam { get; set; }

        /// <summary>
        /// Picks the single highest-UpdateNumber comment at or below the given update number, among
        /// comments with DbID above the given ID.
        /// </summary>
        protected override string RegisterCommand => "select DbID,SessionID,BeginDate,EndDate,Value,Type from Comments where SessionID=@IDParam and DbID>@CommentIDParam and UpdateNumber<=@UpdateNumberParam order by UpdateNumber desc limit 1";

        protected override void QuoteForm()
        {
            IDParam = ReplaceNode("@IDParam", DbType.Int32);
            CommentIDParam = ReplaceNode("@CommentIDParam", DbType.Int64);
            UpdateNumberParam = ReplaceNode("@UpdateNumberParam", DbType.Int64);
        }
    }
}
