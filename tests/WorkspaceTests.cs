using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CoreLib;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Persistence;
using Seldevel.Settings;
using Seldevel.ViewModel;
using Xunit;

namespace Engine.Tests
{
	/// <summary>
	/// The client's workspace jobs against a running engine, reached through DomainInvoker.
	/// </summary>
	public class WorkspaceTests : IClassFixture<EngineProcess>
	{
		private readonly ServerConnection connection;
		private readonly IPingServer server;

		public WorkspaceTests(EngineProcess engine)
		{
			connection = engine.Connection;
			server = engine.Server;
		}

		[Fact]
		public async Task SquadIsSavedToAZipWithItsLayoutAndOneRecordingPerCollector()
		{
			string collectorID = server.CreateNewTrace("127.0.0.1", IPAddress.Loopback, null, null, TimeSpan.FromSeconds(1), null, false);
			var squad = new Squad { Guid = Guid.NewGuid(), Description = "lab" };
			string file = Path.Combine(Path.GetTempPath(), "squad-" + Guid.NewGuid().ToString("N") + ".zip");
			try
			{
				await ActivityType.RegisterCommand(server, squad, new JObject { ["pane"] = "left" }, file, connection.License);

				// Entry names are hidden strings: the layout entry is told by its content.
				using (var zip = new ZipFile(file))
				{
					var texts = zip.Cast<ZipEntry>().Select(e => new StreamReader(zip.GetInputStream(e)).ReadToEnd()).ToList();
					Assert.Equal(1 + server.GetCollectorSessionData().Length, texts.Count);
					WorkspaceState state = WorkspaceState.FromJson(texts[0]);
					Assert.Equal(squad.Guid.ToString(), state.SquadGuid);
					Assert.Equal("left", (string)state.Layout["pane"]);
					Assert.All(texts.Skip(1), t => Assert.NotEmpty(t));
				}
			}
			finally
			{
				server.CloseCollector(collectorID);
				File.Delete(file);
			}
		}

		[Fact]
		public async Task LegacyWorkspaceImportCreatesItsTargetsAndSummaryAndKeepsABadTargetApart()
		{
			var legacy = new QueueQueue();
			legacy.Targets.Add(new TemplateTable { TargetName = "loop", IP = "127.0.0.1", UniqueID = "t1", TargetPaused = true });
			legacy.Targets.Add(new TemplateTable { TargetName = "bad", IP = "not an address", UniqueID = "t2" });
			var summary = new StoreQueue { SummaryCaption = "legacy " + Guid.NewGuid().ToString("N") };
			summary.Targets.Add(new DiskScope { TargetID = "t1", HostID = "h1" });
			summary.Targets.Add(new DiskScope { TargetID = "t2", HostID = "h2" });
			summary.TimeGraphs.Add(new DockingPaneDesigner { HostID = "h1", Visible = 1 });
			legacy.Summaries.Add(summary);

			var import = new DirectoryContext("legacy", legacy, server, false);
			int failures = 0;
			import.QuoteForm += (message, e) => failures++;
			await import.BatchTask.WaitAsync(TimeSpan.FromSeconds(30));
			DatabaseHelper results = await import.ImportTask.Value;

			Assert.Equal(1, failures);
			Assert.NotNull(results.ImportTargetResults[0].Collector);
			Assert.Null(results.ImportTargetResults[1].Collector);
			ActivityStack imported = Assert.Single(results.ImportSummaryResults);
			Assert.Single(imported.SummaryItems);
			Assert.Single(imported.VisibleTimeGraphs);
			Assert.Contains(server.GetAllSummaryDetails(), d => d.Name == summary.SummaryCaption);
			server.CloseCollector(results.ImportTargetResults[0].Collector.CollectorID);
		}

		[Fact]
		public void LayoutIsSavedPerSquadAndFoundAgainByItsSquad()
		{
			string dir = Path.Combine(Path.GetTempPath(), "workspaces-" + Guid.NewGuid().ToString("N"));
			try
			{
				var a = new Squad { Guid = Guid.NewGuid(), Description = "a" };
				var b = new Squad { Guid = Guid.NewGuid(), Description = "b" };
				WorkspaceState.Create(a, new JObject { ["zoom"] = 1 }).Save(dir);
				WorkspaceState.Create(b, new JObject { ["zoom"] = 2 }).Save(dir);
				File.WriteAllText(Path.Combine(dir, "broken.json"), "{");

				WorkspaceState found = WorkspaceState.FindForSquad(b, dir, e => throw e);
				Assert.Equal(2, (int)found.Layout["zoom"]);
				Assert.Null(WorkspaceState.FindForSquad(new Squad { Guid = Guid.NewGuid() }, dir, e => throw e));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public async Task BatchOfHostsIsResolvedAndMonitoredAndAnUnparsableHostIsReported()
		{
			ISummary summary = server.CreateNewSummary("batch " + Guid.NewGuid().ToString("N"));
			var view = new ViewManager(server, summary, DisplaySettings.GetDefaults(), new GeneralSettings(), connection.TargetColumnDefs, connection.License.EffectiveMode);
			var batch = new IconResolver(StreamManager.reasonEnabled, new[] { "127.0.0.1", "localhost", "bad\\host" }, view, TimeSpan.FromSeconds(1), null);
			int failures = 0;
			batch.QuoteForm += (message, e) => failures++;

			await batch.DisconnectCondition().WaitAsync(TimeSpan.FromSeconds(30));
			Assert.True(batch.BatchTask.IsCompletedSuccessfully);
			Assert.Equal(1, failures);
			string[] collectors = server.GetCollectorSessionData().Select(d => d.CollectorID).ToArray();
			var hosts = collectors.Select(id => server.GetCollectorByID(id).TargetHost.IPAddress).ToArray();
			Assert.Equal(2, hosts.Count(IPAddress.IsLoopback));
			server.CloseCollectors();
		}
	}
}
