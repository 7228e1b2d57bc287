using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Seldevel.Persistence;

namespace CoreLib
{
    /// <summary>
    /// Squads in the master data file: the squads, their sessions, their summaries and the hosts
    /// of each summary. No query class of the project covers squads, so the tables and statements
    /// are this store's own.
    /// </summary>
    public class SquadStore : FunctionStack
    {
        private readonly PageManager database;

        public SquadStore(PageManager database)
        {
            this.database = database;
            Run("create table if not exists Squads(DbID integer primary key, Guid text not null, Description text, CreatedTimestamp integer not null default 0)");
            Run("create table if not exists SquadSessions(DbID integer primary key, SquadDbID integer not null, SessionID text not null, ConfigID text, TraceInterval integer not null default 0, RunningState integer not null default 0, SentinelID text)");
            Run("create table if not exists SquadSummaries(DbID integer primary key, SquadDbID integer not null, Guid text, Description text, IsAllTargets integer not null default 0)");
            Run("create table if not exists SquadSummaryEntries(DbID integer primary key, SummaryDbID integer not null, SquadDbID integer not null, SessionID text, HostID integer not null default 0)");
        }

        private void Run(string sql, params (string, object)[] parameters)
        {
            database.ResolveSolution(connection => Execute(connection, sql, parameters));
        }

        private static int Execute(SqliteConnection connection, string sql, (string, object)[] parameters)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                foreach ((string name, object value) in parameters)
                {
                    command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                }
                return command.ExecuteNonQuery();
            }
        }

        private List<T> Read<T>(string sql, Func<SqliteDataReader, T> row, params (string, object)[] parameters)
        {
            return database.ResolveSolution(connection =>
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach ((string name, object value) in parameters)
                    {
                        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                    }
                    var rows = new List<T>();
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rows.Add(row(reader));
                        }
                    }
                    return rows;
                }
            }) ?? new List<T>();
        }

        private static string TextOf(SqliteDataReader reader, int i)
        {
            return reader.IsDBNull(i) ? null : reader.GetString(i);
        }

        private static Squad SquadOf(SqliteDataReader reader)
        {
            return new Squad
            {
                DbID = reader.GetInt32(0),
                Guid = Guid.Parse(reader.GetString(1)),
                Description = TextOf(reader, 2),
                CreatedTimestamp = new DateTime(reader.GetInt64(3), DateTimeKind.Utc)
            };
        }

        public ISquad[] RegisterCommand()
        {
            return Read("select DbID, Guid, Description, CreatedTimestamp from Squads order by DbID", SquadOf).ToArray<ISquad>();
        }

        /// <summary>
        /// Deletes a squad with its sessions and summaries.
        /// </summary>
        public void IncreaseConnection(int squadDbID)
        {
            database.ResolveSolution(connection =>
            {
                using (SqliteTransaction transaction = connection.BeginTransaction())
                {
                    var id = ("@SquadDbID", (object)squadDbID);
                    Execute(connection, "delete from SquadSummaryEntries where SquadDbID=@SquadDbID", new[] { id });
                    Execute(connection, "delete from SquadSummaries where SquadDbID=@SquadDbID", new[] { id });
                    Execute(connection, "delete from SquadSessions where SquadDbID=@SquadDbID", new[] { id });
                    Execute(connection, "delete from Squads where DbID=@SquadDbID", new[] { id });
                    transaction.Commit();
                }
            });
        }

        /// <summary>
        /// Inserts a new squad (DbID 0, which then gets its row id) or updates a stored one.
        /// </summary>
        public void QuoteForm(ISquad squad)
        {
            DateTime created = (squad as Squad)?.CreatedTimestamp ?? DateTime.UtcNow;
            if (squad.DbID == 0)
            {
                squad.DbID = database.ResolveSolution(connection =>
                {
                    Execute(connection, "insert into Squads(Guid, Description, CreatedTimestamp) values(@Guid, @Description, @Created)",
                        new[] { ("@Guid", (object)squad.Guid.ToString()), ("@Description", squad.Description), ("@Created", created.Ticks) });
                    return AspectTable.RegisterCommand(connection);
                });
                return;
            }
            Run("update Squads set Guid=@Guid, Description=@Description where DbID=@DbID",
                ("@Guid", squad.Guid.ToString()), ("@Description", squad.Description), ("@DbID", squad.DbID));
        }

        public ISquad ShowIcon(string squadGuid)
        {
            if (!Guid.TryParse(squadGuid, out Guid guid))
            {
                return null;
            }
            return Read("select DbID, Guid, Description, CreatedTimestamp from Squads where Guid=@Guid", SquadOf, ("@Guid", guid.ToString())).FirstOrDefault();
        }

        public ISquadSession[] InsertToolbar(int squadDbID)
        {
            return Read("select DbID, SquadDbID, SessionID, ConfigID, TraceInterval, RunningState, SentinelID from SquadSessions where SquadDbID=@SquadDbID order by DbID",
                reader => new SquadSession
                {
                    DbID = reader.GetInt32(0),
                    SquadDbID = reader.GetInt32(1),
                    SessionID = reader.GetString(2),
                    ConfigID = TextOf(reader, 3),
                    TraceInterval = reader.GetInt32(4),
                    RunningState = reader.GetInt32(5),
                    SentinelID = TextOf(reader, 6)
                }, ("@SquadDbID", squadDbID)).ToArray<ISquadSession>();
        }

        /// <summary>
        /// Writes a squad's session: one row per squad and session id, replaced on each write.
        /// </summary>
        public void SearchStore(ISquadSession squadSession)
        {
            var session = (SquadSession)squadSession;
            session.DbID = database.ResolveSolution(connection =>
            {
                using (SqliteTransaction transaction = connection.BeginTransaction())
                {
                    Execute(connection, "delete from SquadSessions where SquadDbID=@SquadDbID and SessionID=@SessionID",
                        new[] { ("@SquadDbID", (object)session.SquadDbID), ("@SessionID", session.SessionID) });
                    Execute(connection, "insert into SquadSessions(SquadDbID, SessionID, ConfigID, TraceInterval, RunningState, SentinelID) values(@SquadDbID, @SessionID, @ConfigID, @TraceInterval, @RunningState, @SentinelID)",
                        new[] { ("@SquadDbID", (object)session.SquadDbID), ("@SessionID", session.SessionID), ("@ConfigID", session.ConfigID), ("@TraceInterval", session.TraceInterval), ("@RunningState", session.RunningState), ("@SentinelID", session.SentinelID) });
                    int id = AspectTable.RegisterCommand(connection);
                    transaction.Commit();
                    return id;
                }
            });
        }

        /// <summary>
        /// Takes every session out of the squad.
        /// </summary>
        public void SaveFunction(int squadDbID)
        {
            Run("delete from SquadSessions where SquadDbID=@SquadDbID", ("@SquadDbID", squadDbID));
        }

        /// <summary>
        /// Takes one session out of the squad (its collector was closed).
        /// </summary>
        public void SaveFunction(string sessionID, int squadDbID)
        {
            Run("delete from SquadSessions where SquadDbID=@SquadDbID and SessionID=@SessionID", ("@SquadDbID", squadDbID), ("@SessionID", sessionID));
        }

        /// <summary>
        /// Inserts or updates a summary, then writes its entries.
        /// </summary>
        public void DisconnectCondition(ISquadSummary squadSummary)
        {
            var summary = (SquadSummary)squadSummary;
            if (summary.DbID == 0)
            {
                summary.DbID = database.ResolveSolution(connection =>
                {
                    Execute(connection, "insert into SquadSummaries(SquadDbID, Guid, Description, IsAllTargets) values(@SquadDbID, @Guid, @Description, @IsAllTargets)",
                        new[] { ("@SquadDbID", (object)summary.SquadDbID), ("@Guid", summary.Guid.ToString()), ("@Description", summary.Description), ("@IsAllTargets", summary.IsAllTargets ? 1 : 0) });
                    return AspectTable.RegisterCommand(connection);
                });
            }
            else
            {
                Run("update SquadSummaries set SquadDbID=@SquadDbID, Guid=@Guid, Description=@Description, IsAllTargets=@IsAllTargets where DbID=@DbID",
                    ("@SquadDbID", summary.SquadDbID), ("@Guid", summary.Guid.ToString()), ("@Description", summary.Description), ("@IsAllTargets", summary.IsAllTargets ? 1 : 0), ("@DbID", summary.DbID));
            }
            foreach (SquadSummaryEntry entry in summary.Entries.OfType<SquadSummaryEntry>())
            {
                entry.SummaryDbID = summary.DbID;
                entry.SquadDbID = summary.SquadDbID;
                CloneStream(entry);
            }
        }

        /// <summary>
        /// Inserts or updates one host of a summary.
        /// </summary>
        public void CloneStream(ISquadSummaryEntry squadSummaryEntry)
        {
            var entry = (SquadSummaryEntry)squadSummaryEntry;
            if (entry.DbID == 0)
            {
                entry.DbID = database.ResolveSolution(connection =>
                {
                    Execute(connection, "insert into SquadSummaryEntries(SummaryDbID, SquadDbID, SessionID, HostID) values(@SummaryDbID, @SquadDbID, @SessionID, @HostID)",
                        new[] { ("@SummaryDbID", (object)entry.SummaryDbID), ("@SquadDbID", entry.SquadDbID), ("@SessionID", entry.SessionID), ("@HostID", entry.HostID) });
                    return AspectTable.RegisterCommand(connection);
                });
                return;
            }
            Run("update SquadSummaryEntries set SummaryDbID=@SummaryDbID, SquadDbID=@SquadDbID, SessionID=@SessionID, HostID=@HostID where DbID=@DbID",
                ("@SummaryDbID", entry.SummaryDbID), ("@SquadDbID", entry.SquadDbID), ("@SessionID", entry.SessionID), ("@HostID", entry.HostID), ("@DbID", entry.DbID));
        }

        /// <summary>
        /// Deletes a summary with its entries.
        /// </summary>
        public void ProcessResource(int summaryDbID)
        {
            Run("delete from SquadSummaryEntries where SummaryDbID=@DbID", ("@DbID", summaryDbID));
            Run("delete from SquadSummaries where DbID=@DbID", ("@DbID", summaryDbID));
        }

        /// <summary>
        /// Deletes one summary entry.
        /// </summary>
        public void ReplaceNode(int entryDbID)
        {
            Run("delete from SquadSummaryEntries where DbID=@DbID", ("@DbID", entryDbID));
        }

        /// <summary>
        /// Deletes the entry of a session's host from a summary.
        /// </summary>
        public void ReplaceNode(int summaryDbID, string sessionID, int hostID)
        {
            Run("delete from SquadSummaryEntries where SummaryDbID=@SummaryDbID and SessionID=@SessionID and HostID=@HostID",
                ("@SummaryDbID", summaryDbID), ("@SessionID", sessionID), ("@HostID", hostID));
        }

        public ISquadSummary[] ReduceControl(int squadDbID)
        {
            List<SquadSummary> summaries = Read("select DbID, SquadDbID, Guid, Description, IsAllTargets from SquadSummaries where SquadDbID=@SquadDbID order by DbID",
                reader => new SquadSummary
                {
                    DbID = reader.GetInt32(0),
                    SquadDbID = reader.GetInt32(1),
                    Guid = reader.IsDBNull(2) ? Guid.Empty : Guid.Parse(reader.GetString(2)),
                    Description = TextOf(reader, 3),
                    IsAllTargets = reader.GetInt32(4) != 0
                }, ("@SquadDbID", squadDbID));
            foreach (SquadSummary summary in summaries)
            {
                summary.Entries = Read("select DbID, SummaryDbID, SquadDbID, SessionID, HostID from SquadSummaryEntries where SummaryDbID=@SummaryDbID order by DbID",
                    reader => (ISquadSummaryEntry)new SquadSummaryEntry
                    {
                        DbID = reader.GetInt32(0),
                        SummaryDbID = reader.GetInt32(1),
                        SquadDbID = reader.GetInt32(2),
                        SessionID = TextOf(reader, 3),
                        HostID = reader.GetInt32(4)
                    }, ("@SummaryDbID", summary.DbID));
            }
            return summaries.ToArray<ISquadSummary>();
        }

        /// <summary>
        /// Takes a deleted session out of every squad and summary.
        /// </summary>
        public void SearchProcess(string sessionID)
        {
            Run("delete from SquadSummaryEntries where SessionID=@SessionID", ("@SessionID", sessionID));
            Run("delete from SquadSessions where SessionID=@SessionID", ("@SessionID", sessionID));
        }
    }
}
