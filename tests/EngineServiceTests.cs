using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using Engine.Start;
using Seldevel.Controller;
using Seldevel.ExceptionManagement;
using Seldevel.Model;
using Xunit;

namespace Engine.Tests
{
	/// <summary>
	/// One engine process (start/Program.cs) for the class, reached through the client's
	/// DomainInvoker.
	/// </summary>
	public sealed class EngineProcess : IDisposable
	{
		private readonly Process engine;
		private readonly string data;
		private readonly bool own;

		public EngineProcess() : this(Path.Combine(Path.GetTempPath(), "engine-service-" + Guid.NewGuid().ToString("N")), true)
		{
		}

		/// <summary>
		/// An engine over the data folder, deleted at the end only when own is set.
		/// </summary>
		internal EngineProcess(string data, bool own = false)
		{
			this.data = data;
			this.own = own;
			int port = TestPorts.FreePort();
			string start = Path.Combine(AppContext.BaseDirectory, "Engine.Start.dll");
			engine = Process.Start(new ProcessStartInfo("dotnet", $"\"{start}\" --port {port} --data \"{data}\"") { RedirectStandardOutput = true, RedirectStandardError = true });
			engine.ErrorDataReceived += (s, e) => { };
			engine.BeginErrorReadLine();
			if (!(engine.StandardOutput.ReadLineAsync().Wait(TimeSpan.FromSeconds(30))))
				throw new TimeoutException("engine did not start");
			Connection = Client.Connect(port).GetAwaiter().GetResult();
			Server = Connection.PingServer;
		}

		public ServerConnection Connection { get; }

		public IPingServer Server { get; }

		public void Dispose()
		{
			engine.Kill();
			engine.WaitForExit(10000);
			engine.Dispose();
			if (own)
				Directory.Delete(data, true);
		}
	}

	public class EngineServiceTests : IClassFixture<EngineProcess>
	{
		private readonly IPingServer server;

		public EngineServiceTests(EngineProcess engine)
		{
			server = engine.Server;
		}

		private string NewTrace(string target = "127.0.0.1")
		{
			return server.CreateNewTrace(target, IPAddress.Loopback, null, null, TimeSpan.FromSeconds(1), null, false);
		}

		private static void WaitUntil(Func<bool> condition)
		{
			var deadline = DateTime.UtcNow.AddSeconds(10);
			while (!condition())
			{
				Assert.True(DateTime.UtcNow < deadline, "timed out");
				Thread.Sleep(50);
			}
		}

		[Fact]
		public async Task CollectorsAreListedWithTheirSessionsAndClosedOneOrAll()
		{
			string first = NewTrace();
			string second = NewTrace();
			// An async proxy method reaches the server under its own name.
			ICollector collector = server.GetCollectorByID(first);
			Assert.Equal(collector.GetStatus(), await collector.GetStatusAsync());
			ICollectorSessionData[] data = server.GetCollectorSessionData();
			Assert.Contains(data, d => d.CollectorID == first && !string.IsNullOrEmpty(d.SessionID));
			Assert.Contains(data, d => d.CollectorID == second);

			server.CloseCollector(first);
			WaitUntil(() => server.GetCollectorSessionData().All(d => d.CollectorID != first));
			Assert.Contains(server.GetCollectorSessionData(), d => d.CollectorID == second);

			server.CloseCollectors();
			WaitUntil(() => server.GetCollectorSessionData().Length == 0);
		}

		[Fact]
		public async Task WithoutPersistenceNoSquadRunsAndSquadStorageIsRefused()
		{
			string collectorID = NewTrace();
			Assert.Null(server.GetRunningSquad());
			Assert.Null(await server.GetRunningSquadAsync());
			Assert.Throws<InvalidOperationException>(() => server.GetAllStoredSquads());
			await Assert.ThrowsAsync<InvalidOperationException>(() => server.StartNewSquad("lab"));
			await Assert.ThrowsAsync<InvalidOperationException>(() => server.OpenSquad(Guid.NewGuid().ToString()));
			Assert.Throws<InvalidOperationException>(() => server.DeleteSquad(Guid.NewGuid().ToString()));
			// Renaming with no running squad changes nothing; the refused new squad closed no trace.
			server.RenameSquad("lab 2");
			Assert.Null(server.GetRunningSquad());
			Assert.Contains(server.GetCollectorSessionData(), d => d.CollectorID == collectorID);
			server.CloseCollector(collectorID);
		}

		[Fact]
		public async Task SummariesAreCreatedFilledRenamedAndDeleted()
		{
			ISummary all = server.GetAllTargetsSummary();
			Assert.True(all.IsAllTargets);

			ISummary summary = server.CreateNewSummary("lab");
			Assert.Equal("lab", summary.Name);
			Assert.Contains(server.GetAllSummaryDetails(), d => d.UniqueID == summary.UniqueID && d.Name == "lab");

			string collectorID = NewTrace();
			int hostID = server.GetCollectorByID(collectorID).TargetHost.HostID;
			var changed = new TaskCompletionSource<bool>();
			summary.SummaryChanged += e => changed.TrySetResult(true);
			server.AddHostToSummary(summary.UniqueID, collectorID, hostID);
			await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));

			// A removed host's collector no longer reaches the summary.
			summary.RemoveHost(collectorID, hostID);
			bool statusRaised = false;
			summary.CollectorStatusChanged += args => statusRaised = true;
			ICollector collector = server.GetCollectorByID(collectorID);
			var paused = new TaskCompletionSource<bool>();
			collector.StatusChanged += args => { if (args.NewStatus == CollectorStatus.Paused) paused.TrySetResult(true); };
			collector.Start();
			collector.Pause();
			await paused.Task.WaitAsync(TimeSpan.FromSeconds(10));
			await Task.Delay(1000);
			Assert.False(statusRaised);

			var renamed = new TaskCompletionSource<string>();
			summary.SummaryRenamed += (id, name) => renamed.TrySetResult(name);
			server.RenameSummary("lab 2", summary.UniqueID);
			Assert.Equal("lab 2", await renamed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
			Assert.Contains(server.GetAllSummaryDetails(), d => d.UniqueID == summary.UniqueID && d.Name == "lab 2");

			server.DeleteSummary(summary.UniqueID);
			Assert.DoesNotContain(server.GetAllSummaryDetails(), d => d.UniqueID == summary.UniqueID);
			server.CloseCollector(collectorID);
		}

		[Fact]
		public async Task ClientSeesACollectorsTraceHopAndItsPause()
		{
			string collectorID = server.CreateNewTrace("127.0.0.1", IPAddress.Loopback, null, null, TimeSpan.FromSeconds(1), null, true);
			ICollector collector = server.GetCollectorByID(collectorID);
			var hop = new TaskCompletionSource<ITraceEventArgs>();
			var paused = new TaskCompletionSource<bool>();
			collector.TraceHopEvent += args => hop.TrySetResult(args);
			collector.StatusChanged += args => { if (args.NewStatus == CollectorStatus.Paused) paused.TrySetResult(true); };
			Assert.Equal(collector.TargetHost.HostID, (await hop.Task.WaitAsync(TimeSpan.FromSeconds(10))).HostID);
			collector.Pause();
			await paused.Task.WaitAsync(TimeSpan.FromSeconds(10));
			server.CloseCollector(collectorID);
		}

		[Fact]
		public void NewServerConfigAndVersionComeFromTheEngine()
		{
			MetaUI.MetaSettings config = server.GetNewServerConfig();
			// The engine's settings, its default trace configuration among them, read into the
			// client's settings class.
			var settings = new Seldevel.Settings.ServerSettings();
			config.Save(settings);
			Assert.Equal(server.GetDefaultConfigID(), settings.DefaultConfigID);
			Assert.Equal(typeof(PingServer).Assembly.GetName().Version.ToString(), server.GetServerVersion());
		}

		[Fact]
		public void SupportTicketBundleIsMadeByTheEngineFromTheClientsException()
		{
			Exception thrown;
			try { throw new IOException("capture failed"); } catch (Exception e) { thrown = e; }
			var bundle = server.CreateSupportTicketExceptionBundle(thrown);
			Assert.Equal(new[] { "System.IO.IOException: capture failed" }, bundle.ExceptionMessages);
			Assert.Contains(bundle.OriginalExceptionStackTraces, line => line.Contains(nameof(SupportTicketBundleIsMadeByTheEngineFromTheClientsException)));
			Assert.Equal(64, bundle.StackTraceHash.Length);

			// Without an exception the engine still makes a bundle, with a stack of its own.
			var empty = server.CreateSupportTicketExceptionBundle(null);
			Assert.Equal(typeof(EmptySupportException).FullName, empty.ExceptionType);
			Assert.NotEmpty(empty.OriginalExceptionStackTraces);
		}
	}
}
