using System;
using System.IO;
using CoreLib;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.ImportExport;
using Seldevel.Model;
using Seldevel.Persistence;
using SQLitePCL;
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

	// They share PaneProvider's static folder and SQLite provider, so they stay in one class and
	// run one after the other.
	public class SessionStoreTests
	{
		static string TempFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			// The engine sets the provider when it creates the store.
			PaneProvider.ListRegistry = new SQLite3Provider_e_sqlite3();
			return dir;
		}

		static void Remove(string dir)
		{
			SqliteConnection.ClearAllPools();
			Directory.Delete(dir, true);
		}

		static PageManager SessionFile(string name)
		{
			string path = new PageManager(name, "period", false, DomainStream.reasonEnabled, "s1").SaveFunction;
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			return new PageManager(name, "period", true, DomainStream.reasonEnabled, "s1");
		}

		sealed class ProductInfo : MemoryOptions
		{
			public ProductInfo(string folder) { AppDataFolder = folder; }
			public ProductOS ProductOS => ProductOS.NotSpecified;
			public PartitionCollection AboutInfo => new PartitionCollection("test", "1.0", DateTime.UtcNow);
			public ExportPlatform PP2Platform => ExportPlatform.Client;
			public string AppDataFolder { get; }
			public string QuoteForm => string.Empty;
			public string RegisterCommand => string.Empty;
			public string IncreaseConnection => string.Empty;
		}

		[Fact]
		public void PeriodRangesEndOneMillisecondBeforeTheNextPeriod()
		{
			var t = new DateTime(2024, 5, 15, 14, 37, 12, DateTimeKind.Utc);
			DateTimeRange hour = PaneProvider.QuoteVector(t, TemplateInvoker.Group.lockCache);
			Assert.Equal(new DateTime(2024, 5, 15, 14, 0, 0), hour.Start);
			Assert.Equal(new DateTime(2024, 5, 15, 14, 59, 59, 999), hour.End);
			DateTimeRange slot = PaneProvider.QuoteVector(t, TemplateInvoker.Group.queryCollection);
			Assert.Equal(new DateTime(2024, 5, 15, 14, 35, 0), slot.Start);
			Assert.Equal(new DateTime(2024, 5, 15, 14, 39, 59, 999), slot.End);
			Assert.Equal(new DateTime(2024, 5, 15), PaneProvider.QuoteVector(t, TemplateInvoker.Group.categoryEnabled).Start);
			Assert.Equal(new DateTime(2024, 5, 31, 23, 59, 59, 999), PaneProvider.QuoteVector(t, TemplateInvoker.Group.previousAddress).End);
			Assert.Equal(new DateTime(2024, 12, 31, 23, 59, 59, 999), PaneProvider.QuoteVector(t, TemplateInvoker.Group.reasonEnabled).End);
			DateTimeRange week = PaneProvider.QuoteVector(t, TemplateInvoker.Group.dataMap);
			Assert.True(week.Start <= t && t <= week.End);
			Assert.Equal(TimeSpan.FromDays(7) - TimeSpan.FromMilliseconds(1), week.End - week.Start);
		}

		[Fact]
		public void PeriodFoldersNestFinerPeriodsAndAreMadeOnlyWhenAsked()
		{
			string folder = TempFolder();
			try
			{
				var t = new DateTime(2024, 5, 15, 14, 37, 12, DateTimeKind.Utc);
				string day = PaneProvider.PublishImage(t, TemplateInvoker.Group.categoryEnabled, out string daySub, true, folder);
				string hour = PaneProvider.PublishImage(t, TemplateInvoker.Group.lockCache, out string hourSub, true, folder);
				string slot = PaneProvider.PublishImage(t, TemplateInvoker.Group.queryCollection, out string slotSub, false, folder);
				Assert.True(Directory.Exists(day) && Directory.Exists(hour));
				Assert.StartsWith(folder, day);
				Assert.False(Directory.Exists(slot));
				Assert.NotEqual(daySub, hourSub);
				Assert.StartsWith(daySub, hourSub);
				Assert.StartsWith(hourSub, slotSub);
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void CorruptFileIsMovedToTheRecoveryFolder()
		{
			string folder = TempFolder();
			MemoryOptions before = PageInvoker.ProductInfo;
			PageInvoker.IncreaseConnection(new ProductInfo(Path.Combine(folder, "app")));
			try
			{
				string broken = Path.Combine(folder, "broken.ppsession");
				File.WriteAllText(broken, "not a database");
				var store = (PaneProvider)RuntimeHelpers.GetUninitializedObject(typeof(PaneProvider));
				store.TestStub(broken);
				Assert.False(File.Exists(broken));
				string moved = Assert.Single(Directory.GetFiles(PaneProvider.FreeFunction));
				Assert.StartsWith("broken.ppsession", Path.GetFileName(moved));
				Assert.Equal("not a database", File.ReadAllText(moved));
			}
			finally
			{
				PageInvoker.IncreaseConnection(before);
				Remove(folder);
			}
		}

		[Fact]
		public void MasterFileSqliteCannotReadIsQuarantinedOnOpen()
		{
			string folder = TempFolder();
			MemoryOptions before = PageInvoker.ProductInfo;
			PageInvoker.IncreaseConnection(new ProductInfo(Path.Combine(folder, "app")));
			PaneProvider.categoryEnabled = folder;
			try
			{
				string master = Path.Combine(folder, PaneProvider.DataFileName);
				string garbage = string.Concat(Enumerable.Repeat("garbage, not SQLite. ", 200));
				File.WriteAllText(master, garbage);
				var store = (PaneProvider)RuntimeHelpers.GetUninitializedObject(typeof(PaneProvider));
				try
				{
					TemplateInvoker.DisposeWindow(folder, null, null, false, store, null).Dispose();
				}
				catch (SqliteException ex) when (ex.SqliteErrorCode != raw.SQLITE_NOTADB)
				{
					// Reading the session list of the new file runs hidden SQL.
				}
				string moved = Assert.Single(Directory.GetFiles(PaneProvider.FreeFunction));
				Assert.StartsWith(PaneProvider.DataFileName, Path.GetFileName(moved));
				Assert.Equal(garbage, File.ReadAllText(moved));
			}
			finally
			{
				PageInvoker.IncreaseConnection(before);
				Remove(folder);
			}
		}

		[Fact]
		public void IntegrityCheckPassesAMissingFileAndFailsANonDatabase()
		{
			string folder = TempFolder();
			try
			{
				var check = new ToolboxToken();
				Assert.True(check.RegisterCommand<SQLite3Provider_e_sqlite3>(Path.Combine(folder, "none.db")));
				string junk = Path.Combine(folder, "junk.db");
				File.WriteAllText(junk, "junk junk junk junk junk junk junk junk junk junk");
				Exception reported = null;
				Assert.False(check.RegisterCommand<SQLite3Provider_e_sqlite3>(junk, ex => reported = ex));
				Assert.NotNull(reported);
			}
			finally
			{
				Remove(folder);
			}
		}

		[Fact]
		public void SquadsTheirSessionsAndSummariesStayInTheMasterFile()
		{
			string folder = TempFolder();
			PaneProvider.categoryEnabled = folder;
			try
			{
				var store = new SquadStore(new PageManager("squads.ppdata", string.Empty, true, DomainStream.dataMap, null));
				var squad = new Squad { Guid = Guid.NewGuid(), Description = "lab", CreatedTimestamp = DateTime.UtcNow };
				store.QuoteForm(squad);
				Assert.True(squad.DbID > 0);
				squad.Description = "lab 2";
				store.QuoteForm(squad);
				store.SearchStore(new SquadSession { SquadDbID = squad.DbID, SessionID = "a", ConfigID = "c", TraceInterval = 2500, RunningState = 1 });
				store.SearchStore(new SquadSession { SquadDbID = squad.DbID, SessionID = "a", ConfigID = "c", TraceInterval = 2500, RunningState = 2 });
				store.SearchStore(new SquadSession { SquadDbID = squad.DbID, SessionID = "b" });
				var summary = new SquadSummary { SquadDbID = squad.DbID, Guid = Guid.NewGuid(), Description = "all" };
				summary.Entries.Add(new SquadSummaryEntry { SessionID = "a", HostID = 3 });
				summary.Entries.Add(new SquadSummaryEntry { SessionID = "b", HostID = 4 });
				store.DisconnectCondition(summary);

				var reopened = new SquadStore(new PageManager("squads.ppdata", string.Empty, true, DomainStream.dataMap, null));
				Assert.Equal("lab 2", reopened.ShowIcon(squad.Guid.ToString()).Description);
				SquadSession a = reopened.InsertToolbar(squad.DbID).OfType<SquadSession>().Single(s => s.SessionID == "a");
				Assert.Equal(2, a.RunningState);
				Assert.Equal(2, reopened.InsertToolbar(squad.DbID).Length);
				SquadSummary stored = reopened.ReduceControl(squad.DbID).OfType<SquadSummary>().Single();
				Assert.Equal(new[] { 3, 4 }, stored.Entries.OfType<SquadSummaryEntry>().Select(e => e.HostID));

				reopened.SaveFunction("a", squad.DbID);
				Assert.Equal("b", reopened.InsertToolbar(squad.DbID).OfType<SquadSession>().Single().SessionID);
				reopened.SearchProcess("b");
				Assert.Empty(reopened.InsertToolbar(squad.DbID));
				Assert.Single(reopened.ReduceControl(squad.DbID).OfType<SquadSummary>().Single().Entries);
				reopened.IncreaseConnection(squad.DbID);
				Assert.Empty(reopened.RegisterCommand());
				Assert.Empty(reopened.ReduceControl(squad.DbID));
			}
			finally
			{
				Remove(folder);
			}
		}

		[Fact]
		public void SessionWrittenToItsFileReadsBackWithHostsSampleSetsAndComments()
		{
			string folder = TempFolder();
			PaneProvider.categoryEnabled = folder;
			try
			{
				var errors = new List<Exception>();
				var session = new FunctionSettings(null, errors.Add, SessionFile("s1.ppsession"), null) { SessionID = "s1", DbID = 7 };
				var hosts = new Hosts();
				Host target = hosts.GetOrAddHost(null, "target.example", IPAddress.Parse("192.0.2.10"), string.Empty, null);
				hosts.SetTargetHost(target);
				Host gateway = hosts.GetOrAddHost(null, "gw", IPAddress.Parse("10.0.0.1"), string.Empty, null);
				gateway.AliasName = "Gateway";
				var context = new ConditionContext();
				var route = new RegistryTree(new[] { gateway, hosts.EmptyHost, target });
				context.Routes.SaveFunction(route);
				var t0 = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
				for (int i = 0; i < 3; i++)
				{
					var sample = new ComponentTree(i == 0, t0.AddSeconds(5 * i), TimeSpan.FromSeconds(5), route) { IsComplete = true };
					sample.HostLatencies.IncreaseConnection(1, 1.25f + i);
					sample.HostLatencies.IncreaseConnection(3, 20.5f + i);
					context.SampleSets.FreeFunction(sample);
				}
				CommentToken kept = context.Comments.ProcessResource(t0.AddSeconds(6), "link flap");
				CommentToken dropped = context.Comments.ProcessResource(t0.AddSeconds(7), "typo");
				session.FreeFunction(kept);
				session.FreeFunction(dropped);
				session.FreeFunction(context.Comments.ReduceControl(dropped.CommentID));
				Assert.True(Assert.Single(context.Comments.JoinCondition(kept.UpdateNumber)).Deleted);
				var announced = new List<ComponentTree>();
				session.ShowIcon += announced.Add;

				Assert.True(session.SearchStore(context, hosts, true));
				Assert.Equal(3, announced.Count);
				Assert.All(context.SampleSets.QuoteVector, s => Assert.True(s.DbID > 0));
				// Routes are written by hidden SQL: reported, and the sample sets carry their hops.
				Assert.All(errors, e => Assert.IsType<SqliteException>(e));

				var reader = new FunctionSettings(null, errors.Add, SessionFile("s1.ppsession"), null) { SessionID = "s1", DbID = 7 };
				var hosts2 = new Hosts();
				var context2 = new ConditionContext();
				reader.DetachActivator(hosts2);
				Host gateway2 = hosts2.GetHosts().Single(h => IPAddress.Parse("10.0.0.1").Equals(h.IPAddress));
				Assert.Equal("gw", gateway2.HostName);
				Assert.Equal("Gateway", gateway2.AliasName);

				reader.DetachConfig(context2, hosts2, t0, t0.AddMinutes(1), 0, -1);
				Assert.Equal(context.SampleSets.PublishImage, context2.SampleSets.PublishImage);
				ComponentTree first = context2.SampleSets.QuoteVector[0];
				Assert.True(first.IsStartTrace);
				Assert.False(context2.SampleSets.QuoteVector[1].IsStartTrace);
				Assert.Equal(TimeSpan.FromSeconds(5), first.TraceInterval);
				Assert.True(first.IncreaseConnection(gateway2, out float gwLatency));
				Assert.Equal(1.25f, gwLatency);
				Assert.Equal(22.5f, context2.SampleSets.QuoteVector[2].HostLatencies[3]);
				Assert.Same(hosts2.EmptyHost, first.RegisterCommand.Hosts[2]);
				Assert.Same(first.RegisterCommand, context2.SampleSets.QuoteVector[2].RegisterCommand);
				Assert.Equal(new[] { "link flap" }, context2.Comments.InsertToolbar().Select(c => c.Contents));

				reader.DetachForm(context2, hosts2, out DateTime start, out DateTime end);
				Assert.Equal(t0, start);
				Assert.Equal(t0.AddSeconds(10), end);
				ArraySegment<ComponentTree> middle = reader.JoinCondition(context2, hosts2, t0.AddSeconds(5), t0.AddSeconds(10));
				Assert.Equal(1, middle.Offset);
				Assert.Equal(1, middle.Count);

				var newest = new ConditionContext();
				reader.DetachConfig(newest, hosts2, t0, t0.AddMinutes(1), 0, 2);
				Assert.Equal(new[] { t0.AddSeconds(5), t0.AddSeconds(10) }, newest.SampleSets.PublishImage);
			}
			finally
			{
				Remove(folder);
			}
		}

		static Collector Recorded(DateTime t0)
		{
			var queue = new Collector(null, null, null, CollectorMode.Local);
			queue.OriginalTarget = "target.example";
			Host target = queue.Hosts.GetOrAddHost(null, "target.example", IPAddress.Parse("192.0.2.10"), string.Empty, null);
			queue.Hosts.SetTargetHost(target);
			Host gateway = queue.Hosts.GetOrAddHost(null, "gw", IPAddress.Parse("10.0.0.1"), string.Empty, null);
			var route = new RegistryTree(new[] { gateway, target });
			queue.Entities.Routes.SaveFunction(route);
			float[] gw = { 1.5f, 2.25f, LatencyStatCalculator.avv };
			for (int i = 0; i < 3; i++)
			{
				var sample = new ComponentTree(i == 1, t0.AddSeconds(5 * i), TimeSpan.FromSeconds(5), route) { IsComplete = true };
				sample.HostLatencies.IncreaseConnection(1, gw[i]);
				sample.HostLatencies.IncreaseConnection(2, 20.125f + i);
				queue.Entities.SampleSets.FreeFunction(sample);
			}
			queue.Entities.Comments.ProcessResource(t0.AddSeconds(6), "flap");
			return queue;
		}

		[Fact]
		public void RecordingWrittenBySavePP2ReadsBackThroughTheImporter()
		{
			var t0 = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
			var output = new MemoryStream();
			PP2Exporter.RegisterCommand(Recorded(t0), output, string.Empty, ExportPlatform.Client, "linux", "1.2.3", -1, null);

			var copy = new Collector(null, null, null, CollectorMode.Local);
			ActionToken.ReplaceNode(copy, new MemoryStream(output.ToArray()), new ProgressInfo(null), string.Empty, -1);
			Assert.Equal(IPAddress.Parse("192.0.2.10"), copy.Hosts.TargetHost.IPAddress);
			Assert.Equal(new[] { t0, t0.AddSeconds(5), t0.AddSeconds(10) }, copy.Entities.SampleSets.PublishImage);
			Host gateway = copy.Hosts.GetHosts().Single(h => IPAddress.Parse("10.0.0.1").Equals(h.IPAddress));
			ComponentTree[] samples = copy.Entities.SampleSets.QuoteVector.ToArray();
			Assert.True(samples[0].IncreaseConnection(gateway, out float first));
			Assert.Equal(1.5f, first);
			// The start trace of the second sample rides on its first hop, which then has no latency.
			Assert.True(samples[1].IsStartTrace);
			Assert.False(samples[1].IncreaseConnection(gateway, out _));
			Assert.False(samples[2].IsStartTrace);
			Assert.True(samples[2].IncreaseConnection(gateway, out float lost));
			Assert.True(LatencyStatCalculator.IncreaseConnection(lost));
			Assert.True(samples[2].IncreaseConnection(copy.Hosts.TargetHost, out float last));
			Assert.Equal(22.125f, last, 3);
			CommentToken comment = Assert.Single(copy.Entities.Comments.InsertToolbar());
			Assert.Equal("flap", comment.Contents);
			Assert.Equal(t0.AddSeconds(5), comment.Date);
		}

		[Fact]
		public void FreeModeRecordingOpensOnlyOnItsMachineAndKeepsTheNewestSamples()
		{
			var t0 = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
			var output = new MemoryStream();
			PP2Exporter.RegisterCommand(Recorded(t0), output, "machine-a", ExportPlatform.Client, "linux", "1.2.3", 2, null);
			byte[] bytes = output.ToArray();

			Assert.Throws<CrcValidationFailedException>(() => ActionToken.ReplaceNode(new Collector(null, null, null, CollectorMode.Local), new MemoryStream(bytes), new ProgressInfo(null), "machine-b", -1));
			var copy = new Collector(null, null, null, CollectorMode.Local);
			ActionToken.ReplaceNode(copy, new MemoryStream(bytes), new ProgressInfo(null), "machine-a", -1);
			Assert.Equal(new[] { t0.AddSeconds(5), t0.AddSeconds(10) }, copy.Entities.SampleSets.PublishImage);
		}
	}
}
