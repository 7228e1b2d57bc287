using CoreLib;
using Microsoft.Data.Sqlite;
using System;
using System.Data;

namespace Seldevel.Persistence.Sqlite
{
    class CommentInsert : PcitureEventArgs
    {

        public SqliteParameter IDParam { get; set; }

        public SqliteParameter CommentIDParam { get; set; }

        public SqliteParameter SessionIDParam { get; set; }

        public SqliteParameter ContentsParam { get; set; }

        public SqliteParameter DateParam { get; set; }

        public SqliteParameter UpdateNumberParam { get; set; }

        /// <summary>
        /// Type is always 0 here, and the caller supplies DbID and UpdateNumber explicitly.
        /// </summary>
        protected override string RegisterCommand => "insert into Comments(SessionID,Value, BeginDate,Type,DbID,UpdateNumber) values (@SessionIDParam,@ContentsParam,@DateParam, 0,@CommentIDParam,@UpdateNumberParam)";

        protected override void QuoteForm()
        {
            SessionIDParam = ReplaceNode("@SessionIDParam", DbType.Int64);
            ContentsParam = ReplaceNode("@ContentsParam", DbType.String);
            DateParam = ReplaceNode("@DateParam", DbType.Int64);
            CommentIDParam = ReplaceNode("@CommentIDParam", DbType.Int64);
            UpdateNumberParam = ReplaceNode("@UpdateNumberParam", DbType.Int64);
        }
    }
}
