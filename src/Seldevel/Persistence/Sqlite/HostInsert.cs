using CoreLib;
using Microsoft.Data.Sqlite;
using System;
using System.Data;

namespace Seldevel.Persistence.Sqlite
{
    public class HostInsert : PcitureEventArgs
    {
        public SqliteParameter IPParam { get; set; }

        public SqliteParameter DNSParam { get; set; }

        public SqliteParameter DescriptionParam { get; set; }

        public SqliteParameter HostIDParam { get; set; }

        public SqliteParameter UpdateNumber { get; set; }

        /// <summary>
        /// Factors and RepresentativeinfobyVoting are written as empty strings; TargetID is left
        /// for the database to assign.
        /// </summary>
        protected override string RegisterCommand => "insert into Targets(IP,Host,Factors,Description,RepresentativeinfobyVoting) values(@IPParam,@DNSParam,'',@DescriptionParam,'')";

        protected override void QuoteForm()
        {
            IPParam = ReplaceNode("@IPParam", DbType.String);
            DNSParam = ReplaceNode("@DNSParam", DbType.String);
            DescriptionParam = ReplaceNode("@DescriptionParam", DbType.String);
            HostIDParam = ReplaceNode("@HostIDParam", DbType.Int32);
            UpdateNumber = ReplaceNode("@UpdateNumberParam", DbType.Int64);
        }

        public override int SaveFunction()
        {
            // If the auto-ID insert changes no rows, the code retries with the explicit
            // HostIDParam as TargetID.
            if (InsertToolbar() < 1)
            {
                var command = connection.CreateCommand();
                command.CommandText = "insert into Targets(TargetID,IP,Host,Factors,Description,RepresentativeinfobyVoting) values(@HostIDParam,@IPParam,@DNSParam,'',@DescriptionParam,'')";
                var hostIDParam = command.Parameters.AddWithValue("@HostIDParam", HostIDParam.Value);
                command.Parameters.AddWithValue("@IPParam", IPParam.Value);
                command.Parameters.AddWithValue("@DNSParam", DNSParam.Value);
                command.Parameters.AddWithValue("@DescriptionParam", DescriptionParam.Value);
                command.ExecuteNonQuery();
                return AspectTable.RegisterCommand(connection);
            }
            return AspectTable.RegisterCommand(connection);
        }
    }
}
