using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using CoreLib;
using Engine.Start;
using Newtonsoft.Json.Linq;
using Remoting.Internal;
using Seldevel.Alerts;
using Seldevel.Alerts.Actions;
using Seldevel.Alerts.Conditions;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;
using Seldevel.Settings.Server;
using Seldevel.Utils;
using Xunit;

namespace Engine.Tests
{
	/// <summary>
	/// The alert service as the start program makes it (no session store, so configs stay in
	/// memory; every condition and action type registered) on an engine with an unlicensed, so
	/// Free, licence service. Free mode keeps alerts from starting when a collector creates or
	/// loads a host (and when a mask is added); the tests reach the alert paths past that check
	/// through the conditions the service builds, fed made samples, and through binding a host
	/// directly, which starts its alerts at once. The engine's settings storage is process-wide,
	/// so these run with the other engine-service tests, one at a time.
	/// </summary>
	[Collection("engine service")]
	public class AlertTests : IDisposable
	{
		/// <summary>
		/// Where the SMTP server that .ci/smtp starts on 127.0.0.1:25 puts what it receives.
		/// </summary>
		const string Maildir = "/tmp/engine-smtp";

		static readonly IPAddress RouterA = IPAddress.Parse("10.1.1.1");
		static readonly IPAddress RouterB = IPAddress.Parse("10.2.2.2");
		static readonly DateTime T0 = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alerts-" + Guid.NewGuid().ToString("N"))).FullName;
		readonly PingServer engine;
		readonly EditorProvider license;
		readonly AlertSystem alerts;

		public AlertTests()
		{
			// The script host's name, which the start program sets before it makes the services.
			if (ActivatorProvider.reasonEnabled == null)
				ActivatorProvider.reasonEnabled = "tests";
			PageInvoker.IncreaseConnection(new CloudTests.TempProductInfo(dir));
			var storage = new SettingStorage(dir, null);
			storage.EnsureDefaultSettingsCreated(LicenseStatusMode.Free);
			engine = new PingServer(PageInvoker.ProductInfo, null, storage, null, () => { }, null, false);
			license = new EditorProvider(new LicenseRecordFile(Path.Combine(dir, "license.txt")));
			alerts = Program.CreateAlertSystem(null, engine, license, null);
		}

		public void Dispose()
		{
			engine.CloseCollectors();
			engine.Dispose();
			license.Dispose();
			try
			{
				Directory.Delete(dir, true);
			}
			catch (IOException)
			{
			}
		}

		// Conditions: built by the service from their stored config, fed samples made on a
		// collector that is not started.

		Collector Collector(string target = "192.0.2.10")
		{
			return engine.AddToolbox(engine.CreateNewTrace(target, IPAddress.Parse(target), "target", null, TimeSpan.FromMilliseconds(200), null, false));
		}

		Host Host(Collector collector, IPAddress address)
		{
			return collector.Hosts.GetOrAddHost(null, address.ToString(), address, string.Empty, null);
		}

		/// <summary>
		/// One complete trace at T0 + seconds over the hosts (hop 1 on), with their latencies.
		/// </summary>
		static void Sample(Collector collector, double seconds, Host[] hosts, params float[] latencies)
		{
			lock (collector.Entities)
			{
				RegistryTree route = collector.Entities.Routes.ReplaceNode(new RegistryTree(hosts), out _);
				var sample = new ComponentTree(collector.Entities.SampleSets.Count == 0, T0.AddSeconds(seconds), TimeSpan.FromSeconds(1), route);
				for (int i = 0; i < latencies.Length; i++)
				{
					sample.HostLatencies.IncreaseConnection((ushort)(i + 1), latencies[i]);
				}
				sample.IsComplete = true;
				collector.Entities.SampleSets.FreeFunction(sample);
			}
		}

		AlertCondition Condition(AlertCondition settings, Collector collector)
		{
			return alerts.ConstructAlertCondition(null, settings.GetConfig(), collector, collector.ReduceControl);
		}

		/// <summary>
		/// The condition's state after the sample at T0 + seconds: true when it fails.
		/// </summary>
		static bool Fails(AlertCondition condition, double seconds, float latency = 0)
		{
			condition.NewSample(latency, T0.AddSeconds(seconds));
			Assert.NotEqual(default(XmlFileLoader), condition.CurrentConditionState);
			return condition.CurrentConditionState == XmlFileLoader.dataMap;
		}

		[Fact]
		public void LatencyOverTimeFailsWhenTheTimeOverTheLimitReachesItsShareOfTheWindow()
		{
			Collector collector = Collector();
			Host[] route = { collector.ReduceControl };
			var condition = Condition(new LatencyOverTimeCondition { SecondsToExamine = 10, OverMS = 100, PercentOver = 30 }, collector);
			for (int s = 0; s < 10; s++)
			{
				Sample(collector, s, route, 20f);
			}
			Sample(collector, 10, route, 300f);
			Sample(collector, 11, route, 300f);
			Assert.False(Fails(condition, 11));
			Sample(collector, 12, route, 300f);
			Assert.True(Fails(condition, 12));
		}

		[Fact]
		public void LatencySampleCountFailsWhenEnoughOfTheLastSamplesAreOver()
		{
			Collector collector = Collector();
			Host[] route = { collector.ReduceControl };
			var condition = Condition(new LatencySampleCountCondition { SamplesToExamine = 4, SamplesOver = 2, OverMS = 100 }, collector);
			for (int s = 0; s < 4; s++)
			{
				Sample(collector, s, route, 20f);
			}
			Sample(collector, 4, route, 300f);
			Assert.False(Fails(condition, 4));
			Sample(collector, 5, route, 300f);
			Assert.True(Fails(condition, 5));
		}

		[Fact]
		public void RouteChangedFailsWhenANewRouteHasAHostTheLastOneLacked()
		{
			Collector collector = Collector();
			Host a = Host(collector, RouterA), b = Host(collector, RouterB);
			var condition = Condition(new RouteChangedCondition(), collector);
			Sample(collector, 0, new[] { a, collector.ReduceControl }, 5f, 20f);
			Assert.False(Fails(condition, 0));
			Sample(collector, 1, new[] { a, collector.ReduceControl }, 5f, 20f);
			Assert.False(Fails(condition, 1));
			Sample(collector, 2, new[] { b, collector.ReduceControl }, 5f, 20f);
			Assert.True(Fails(condition, 2));
		}

		[Fact]
		public void RouteHasIPFailsWhileTheRouteHoldsTheAddressOrTheMask()
		{
			Collector collector = Collector();
			Host a = Host(collector, RouterA), b = Host(collector, RouterB);
			var exact = Condition(new RouteHasIPCondition { UserEnteredIP = RouterA.ToString() }, collector);
			var masked = Condition(new RouteHasIPCondition { UserEnteredIP = RouterA.ToString(), AlertIPMask = "10.2.0.0/16" }, collector);
			Sample(collector, 0, new[] { a, collector.ReduceControl }, 5f, 20f);
			Assert.True(Fails(exact, 0));
			Sample(collector, 1, new[] { b, collector.ReduceControl }, 5f, 20f);
			Assert.False(Fails(exact, 1));
			Assert.True(Fails(masked, 1));
		}

		[Fact]
		public void MOSFailsWhileItsEquationGivesLessThanTheLimitForItsShareOfTheWindow()
		{
			// The equation is a scripted stat column's source whose config keys and function name
			// are hidden strings; this column is made here under their placeholders.
			void Column(string name, string source, string dependency) => engine.StatDefs.RegisterCommand(new MenuItemTable(new JObject
			{
				["RegisterCommand"] = name,
				["token"] = new JArray(dependency),
				["send"] = source,
				[F.Source] = source,
				[F.MetaData] = new JObject { [F.StatDefDependencies] = new JArray(dependency) }
			}));
			Column("MOS", "function " + F.MOSEquationConfig + "() { return 4.5 - Average / 100; }", "Average");
			// The dependency of a column loaded after it is bound too, and the equation's own stays.
			Column("Spread", "var spread;", "Jitter");
			Collector collector = Collector();
			Host[] route = { collector.ReduceControl };
			var condition = Condition(new MOSCondition { MOS = 3, SecondsToExamine = 10, PercentOver = 50 }, collector);
			for (int s = 0; s < 10; s++)
			{
				Sample(collector, s, route, 50f);
			}
			Assert.False(Fails(condition, 9));
			Assert.Equal(4.0, ((MOSCondition)condition).CalculateValue(((MOSCondition)condition).Stats), 3);
			for (int s = 10; s < 20; s++)
			{
				Sample(collector, s, route, 300f);
			}
			Assert.True(Fails(condition, 19));
		}

		[Fact]
		public void TimerFailsOnceEachPeriod()
		{
			Collector collector = Collector();
			var condition = Condition(new TimerCondition { SecondsBetween = 60, StartTime = (T0 - new DateTime()).TotalMilliseconds }, collector);
			Assert.False(Fails(condition, 30));
			Assert.True(Fails(condition, 61));
			Assert.False(Fails(condition, 62));
			Assert.True(Fails(condition, 122));
		}

		// Actions: an alert bound to the target of a loopback trace, whose timer condition fails
		// on every sample, so the action fires when the first sample turns it from passed (as a
		// new alert starts) to failed.

		Collector FireOnLoopback(string actionType, Action<AlertAction> configure)
		{
			Alert alert = alerts.CreateNewAlert(actionType, "TimerCondition");
			alert.Name = "loopback";
			((TimerCondition)alert.Condition).SecondsBetween = 0;
			configure(alert.Actions.Single());
			Collector collector = Collector("127.0.0.1");
			alerts.FinishAlert(alert, new object[] { Target(collector) });
			Assert.True(collector.HostHasAlert(collector.ReduceControl.HostID));
			collector.Start();
			return collector;
		}

		static AlertTarget Target(Collector collector)
		{
			return new AlertTarget { SessionID = collector.SessionID, HostID = collector.ReduceControl.HostID };
		}

		static void WaitFor(Func<bool> done, string what)
		{
			var deadline = DateTime.UtcNow.AddSeconds(15);
			while (!done())
			{
				Assert.True(DateTime.UtcNow < deadline, what);
				Thread.Sleep(100);
			}
		}

		[Fact]
		public void BoundAlertPutsItsCommentOnTheSession()
		{
			Collector collector = FireOnLoopback("AddComment", action => ((AddComment)action).Comment = "loopback alert");
			WaitFor(() => collector.GetComments().Any(c => c.Contents == "loopback alert"), "no comment on the session");
			Thread.Sleep(600);
			Assert.Single(collector.GetComments());
			Assert.Equal("AddComment", alerts.GetAlertLogEntries().Single().AlertActionType);
		}

		[Fact]
		public void BoundAlertWritesItsLogLine()
		{
			string log = Path.Combine(dir, "logs", "alerts.log");
			Collector collector = FireOnLoopback("LogToFile", action => ((LogToFile)action).LogFile = log);
			WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("127.0.0.1"), "no log line with the route");
		}

		[Fact]
		public void BoundAlertSendsItsEmailThroughTheSmtpServerAfterAFailedOne()
		{
			string recipient = "alert-" + Guid.NewGuid().ToString("N") + "@localhost";
			Func<string> delivered = () => Directory.Exists(Path.Combine(Maildir, "new"))
				? Directory.GetFiles(Path.Combine(Maildir, "new")).Select(File.ReadAllText).FirstOrDefault(m => m.Contains(recipient))
				: null;
			// The free defaults have no return address, so the first e-mail fails; the start
			// writes its error to standard error and the e-mail worker goes on to the next one.
			var stderr = new StringWriter();
			TextWriter console = Console.Error;
			Console.SetError(stderr);
			try
			{
				FireOnLoopback("SendEmailAction", action => ((SendEmail)action).SendEmailTo = recipient);
				WaitFor(() => stderr.ToString().Contains("Return email address is required"), "the first e-mail did not fail");
				EmailSettings email = alerts.EmailSettings;
				email.ReturnAddress = "engine@localhost";
				email.SmtpServer = "127.0.0.1";
				FireOnLoopback("SendEmailAction", action => ((SendEmail)action).SendEmailTo = recipient);
				WaitFor(() => delivered() != null, "no message for " + recipient + " in " + Maildir);
			}
			finally
			{
				Console.SetError(console);
			}
			Assert.Contains("Subject: target Down!", delivered());
			Assert.Contains("filename=target_attach_timegraph.png", delivered());
		}

		[Fact]
		public void BoundAlertsOfTheOtherServerActionsDoTheirWork()
		{
			string images = Path.Combine(dir, "images"), exports = Path.Combine(dir, "exports");
			ISummary summary = engine.CreateNewSummaryAutoNamed();
			var requests = new HttpListener();
			int port = TestPorts.FreePort();
			requests.Prefixes.Add("http://127.0.0.1:" + port + "/");
			requests.Start();
			try
			{
				var request = requests.GetContextAsync();
				Collector route = FireOnLoopback("RouteAdjustment", action => ((RouteAdjustment)action).TraceFullRoute = false);
				FireOnLoopback("SaveImage", action => ((SaveImage)action).SaveFolder = images);
				FireOnLoopback(EditorOptions.RegisterCommand(87613), action => ((SavePP2Action)action).PP2Path = exports);
				Collector grouped = FireOnLoopback("ModifySummary", action => ((ModifySummary)action).SummaryID = summary.UniqueID);
				FireOnLoopback("WebRestCall", action => ((WebRestCall)action).RestAddress = "http://127.0.0.1:" + port + "/?host={{Host.PreferredName}}");

				WaitFor(() => route.FinalHopOnly && route.GetComments().Count == 1, "the route was not cut to the final hop");
				WaitFor(() => Directory.Exists(images) && Directory.GetFiles(images).Any(f => new FileInfo(f).Length > 0), "no image saved");
				WaitFor(() => Directory.Exists(exports) && Directory.GetFiles(exports).Any(f => new FileInfo(f).Length > 0), "no data saved");
				WaitFor(() => summary.Hosts.Any(h => h.CollectorID == grouped.CollectorID && h.HostID == grouped.ReduceControl.HostID), "the host is not in the summary");
				Assert.True(request.Wait(TimeSpan.FromSeconds(15)), "no REST request");
				Assert.Equal("/?host=target", request.Result.Request.RawUrl);
				request.Result.Response.Close();
			}
			finally
			{
				requests.Stop();
			}
		}

		[Fact]
		public void BoundSaveOfDataThatFailsIsReportedThroughTheAlertSystem()
		{
			var errors = new List<Exception>();
			alerts.ContextException += ex => { lock (errors) errors.Add(ex); };
			string blocker = Path.Combine(dir, "blocker");
			File.WriteAllText(blocker, "");
			FireOnLoopback(EditorOptions.RegisterCommand(87613), action => ((SavePP2Action)action).PP2Path = Path.Combine(blocker, "sub"));
			WaitFor(() => { lock (errors) return errors.Count > 0; }, "the failed save was not reported");
		}

		[Fact]
		public void BoundClientSideAlertIsPassedToTheClient()
		{
			var fired = new List<IClientAlertActionEventArgs>();
			alerts.ClientAlertActionFired += args => { lock (fired) fired.Add(args); };
			Collector collector = FireOnLoopback("TrayNotification", action => { });
			WaitFor(() => { lock (fired) return fired.Count > 0; }, "the client was not told");
			lock (fired)
			{
				Assert.Equal("TrayNotification", fired[0].AlertActionType);
				Assert.Equal(collector.SessionID, fired[0].SessionID);
				Assert.False(fired[0].ConditionStatePassed);
			}
		}

		// Bindings.

		int SavedAlert()
		{
			Alert alert = alerts.CreateNewAlert("AddComment", "TimerCondition");
			alerts.FinishAlert(alert, null);
			return alert.AlertID;
		}

		[Fact]
		public void MaskBindsTheHostsItMatches()
		{
			Assert.True(license.GetCurrent().IsFreeMode());
			int matching = SavedAlert(), other = SavedAlert(), direct = SavedAlert();
			Assert.Equal("127.0.0.0/8", alerts.AddMaskToAlert(matching, 0, "127.0.0.0/8"));
			alerts.AddMaskToAlert(other, 0, "10.0.0.0/8");
			Assert.Equal(2, alerts.GetAlertConfigsWithTargetInfo(new object[0]).Sum(c => c.Masks.Count));

			// Free mode: the collector creating its target starts none of the alerts (the target
			// comes before the collector has one, when every mask applies).
			Collector collector = Collector("127.0.0.1");
			Assert.False(collector.HostHasAlert(collector.ReduceControl.HostID));

			// Binding the target to an alert starts its alerts: that one and the one whose mask
			// matches it.
			alerts.AddHostToAlert(direct, collector.SessionID, collector.ReduceControl.HostID);
			Assert.True(collector.HostHasAlert(collector.ReduceControl.HostID));
			Assert.Equal(new[] { matching, direct }.OrderBy(id => id), alerts.GetAlertsForTargets(new object[] { Target(collector) }).Select(c => c.Config.ID).OrderBy(id => id));
		}

		[Fact]
		public void AlertSavedThroughTheClientKeepsItsSettings()
		{
			int port = TestPorts.FreePort();
			Alert saved;
			using (var server = new TcpServerTransport(port))
			using (var client = new TcpClientTransport(port))
			{
				AlertSystem served = Program.CreateAlertSystem(null, engine, license, server);
				var proxy = new PaneTable(L.AlertSystemServiceName, client);
				Alert alert = served.CreateNewAlert("AddComment", "TimerCondition");
				((TimerCondition)alert.Condition).SecondsBetween = 42;
				((AddComment)alert.Actions.Single()).Comment = "from the client";

				proxy.SaveAlertConfigs(new[] { alert.GetComponentConfigBundle() });

				Assert.Equal(1, proxy.GetAlertConfigCount());
				saved = served.GetAlertByID(served.GetAlertConfigsWithTargetInfo(new object[0]).Single().Config.ID);
			}
			Assert.Equal(42, ((TimerCondition)saved.Condition).SecondsBetween);
			Assert.Equal("from the client", ((AddComment)saved.Actions.Single()).Comment);
		}
	}
}
