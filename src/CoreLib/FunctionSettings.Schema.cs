using Microsoft.Data.Sqlite;

namespace CoreLib
{
    /// <summary>
    /// One session file. This part holds the schema of the tables the plain inserts in
    /// Seldevel.Persistence.Sqlite write and the plain selects read (Targets, SampleSets, Comments);
    /// the other tables of a session file are read and written only through hidden SQL, so no
    /// schema is given for them.
    /// </summary>
    public partial class FunctionSettings
    {
        private static void RunSchema(SqliteConnection connection, string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        public static void ReduceAssembly(SqliteConnection connection)
        {
            RunSchema(connection, "create table if not exists Targets(TargetID integer primary key, IP text, Host text, Factors text, Description text, RepresentativeinfobyVoting text, CreationTime integer not null default 0)");
        }

        public static void OrderView(SqliteConnection connection)
        {
            RunSchema(connection, "create table if not exists SampleSets(DbID integer primary key, TargetID integer not null, Time integer not null, Latencies blob)");
        }

        public static void OrderAssembly(SqliteConnection connection)
        {
            RunSchema(connection, "create table if not exists Comments(DbID integer not null, SessionID integer not null, Value text, BeginDate integer, EndDate integer, Type integer not null default 0, UpdateNumber integer not null default 0)");
        }

        public static void SortProcess(SqliteConnection connection)
        {
            RunSchema(connection, "create index if not exists SampleSetsByTargetTime on SampleSets(TargetID, Time)");
        }
    }
}
