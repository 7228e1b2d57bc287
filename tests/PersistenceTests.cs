using System;
using System.IO;
using CoreLib;
using Microsoft.Data.Sqlite;
using Seldevel.Persistence.Sqlite;
using Xunit;

namespace Engine.Tests
{
	public class PersistenceTests
	{
		static SqliteConnection OpenSessionFile(string path)
		{
			var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ConnectionString);
			connection.Open();
			FunctionSettings.ReduceAssembly(connection);
			FunctionSettings.OrderView(connection);
			FunctionSettings.OrderAssembly(connection);
			FunctionSettings.SortProcess(connection);
			return connection;
		}

		static string TempFile()
		{
			string dir = Path.Combine(Path.GetTempPath(), "persist-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return Path.Combine(dir, "session.db");
		}

		[Fact]
		public void HostInsertWritesTargetThatReadsBack()
		{
			string path = TempFile();
			using (var connection = OpenSessionFile(path))
			using (var insert = new HostInsert())
			{
				insert.ShowIcon(connection);
				insert.IPParam.Value = "10.0.0.1";
				insert.DNSParam.Value = "router.lan";
				insert.DescriptionParam.Value = "gw";
				insert.HostIDParam.Value = 0;
				insert.UpdateNumber.Value = 0L;
				int id = insert.SaveFunction();
				Assert.True(id > 0);
				using (var read = connection.CreateCommand())
				{
					read.CommandText = "select IP, Host, Description from Targets where TargetID = @id";
					read.Parameters.AddWithValue("@id", id);
					using (var r = read.ExecuteReader())
					{
						Assert.True(r.Read());
						Assert.Equal("10.0.0.1", r.GetString(0));
						Assert.Equal("router.lan", r.GetString(1));
						Assert.Equal("gw", r.GetString(2));
					}
				}
			}
			SqliteConnection.ClearAllPools();
			Directory.Delete(Path.GetDirectoryName(path), true);
		}

		[Fact]
		public void SampleSetInsertStoresLatencyBlobForTarget()
		{
			string path = TempFile();
			byte[] latencies = { 1, 2, 3, 250 };
			using (var connection = OpenSessionFile(path))
			using (var insert = new SampleSetInsert())
			{
				insert.ShowIcon(connection);
				insert.RouteParam.Value = 7;
				insert.DateTimeParam.Value = 638000000000000000L;
				insert.LatenciesParam.Value = latencies;
				int first = insert.SaveFunction();
				insert.DateTimeParam.Value = 638000000010000000L;
				int second = insert.SaveFunction();
				Assert.Equal(first + 1, second);
				using (var read = connection.CreateCommand())
				{
					read.CommandText = "select TargetID, Time, Latencies from SampleSets where DbID = @id";
					read.Parameters.AddWithValue("@id", first);
					using (var r = read.ExecuteReader())
					{
						Assert.True(r.Read());
						Assert.Equal(7, r.GetInt32(0));
						Assert.Equal(638000000000000000L, r.GetInt64(1));
						Assert.Equal(latencies, (byte[])r["Latencies"]);
					}
				}
			}
			SqliteConnection.ClearAllPools();
			Directory.Delete(Path.GetDirectoryName(path), true);
		}
	}
}
