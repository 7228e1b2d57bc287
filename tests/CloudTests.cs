using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CoreLib;
using HubServer;
using MagHubClient;
using MagHubShared;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Settings;
using Xunit;

namespace Engine.Tests
{
	/// <summary>
	/// The engine's cloud jobs against the hub stand-in on 127.0.0.1, which holds no account. The
	/// hub's address reaches the engine only through the config link (or HubUrl for requests made
	/// without one). The engine's settings storage is process-wide, so these run one at a time.
	/// </summary>
	[Collection("engine service")]
	public class CloudTests : IDisposable
	{
		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"))).FullName;
		readonly HubStandIn hub = new HubStandIn(TestPorts.FreePort());
		readonly PingServer engine;
		readonly BlockingCollection<MagHubClientConnectionState> magnetoStates = new BlockingCollection<MagHubClientConnectionState>();

		public CloudTests()
		{
			PageInvoker.IncreaseConnection(new TempProductInfo(dir));
			var storage = new SettingStorage(dir, null);
			storage.EnsureDefaultSettingsCreated(LicenseStatusMode.Free);
			hub.Start();
			engine = new PingServer(PageInvoker.ProductInfo, null, storage, null, () => { }, null, false);
			engine.MagnetoClientConnectionChanged += args => magnetoStates.Add((MagHubClientConnectionState)args.State);
		}

		public void Dispose()
		{
			engine.Dispose();
			hub.Dispose();
			try
			{
				Directory.Delete(dir, true);
			}
			catch (IOException)
			{
			}
		}

		string MagnetoLink(string hubUrl)
		{
			return "x://config?mode=Magneto&hub=" + Uri.EscapeDataString(hubUrl) + "&id=magneto-1";
		}

		void WaitFor(MagHubClientConnectionState state)
		{
			MagHubClientConnectionState seen;
			do
			{
				Assert.True(magnetoStates.TryTake(out seen, TimeSpan.FromSeconds(10)), "no connection state " + state);
			}
			while (seen != state);
		}

		async Task<ClientSentinelInfo> ConnectedMagnetoWithSentinel()
		{
			engine.UseMagHubConfigUrl(MagnetoLink(hub.Url));
			WaitFor(MagHubClientConnectionState.Connected);
			return await engine.CreateSentinel("office");
		}

		[Fact]
		public async Task MagnetoLinkEnablesTheMagnetoAndItConnects()
		{
			Assert.False(engine.IsMagnetoEnabled());
			var changes = new List<ICloudConnectConfigChangedArgs>();
			engine.CloudConnectConfigChangedEvent += args => changes.Add(args);
			var connected = new BlockingCollection<bool>();
			engine.MagnetoConnectionChanged += args => connected.Add(args.Connected);

			engine.UseMagHubConfigUrl(MagnetoLink(hub.Url));

			Assert.True(engine.IsMagnetoEnabled());
			Assert.True(await engine.IsMagnetoEnabledAsync());
			Assert.False(engine.IsSentinelEnabled());
			Assert.True(changes.Single().MagnetoEnabled);
			WaitFor(MagHubClientConnectionState.Connected);
			var info = await engine.GetMagnetoConnectionInfo();
			Assert.Equal(MagHubClientConnectionState.Connected, info.ConnectionState);
			Assert.Null(info.LastConnectionErrorMessage);
			Assert.True(connected.TryTake(out bool first, TimeSpan.FromSeconds(10)) && first);
		}

		[Fact]
		public async Task SentinelsAreCreatedListedLinkedAndDeleted()
		{
			ClientSentinelInfo created = await ConnectedMagnetoWithSentinel();

			Assert.Equal("office", created.Name);
			Assert.Equal(new[] { created.UniqueID }, (await engine.GetSentinels()).Select(s => s.UniqueID));
			Assert.Equal(1, await engine.GetSentinelCount());
			var info = await engine.GetSentinelInfo(created.ID);
			Assert.Equal("office", info.Info.Name);
			Assert.Equal(0, info.AllSessions);

			// A sentinel given its link connects to the same hub under its own ID.
			Assert.True(MagHubConfigUrl.TryParse(await engine.GetSentinelConfigLink(created.UniqueID), out MagHubConfigUrl link));
			Assert.Equal(MagHubConfigMode.Sentinel, link.Mode);
			using (var sentinel = new SentinelClient(link))
			{
				var connected = new TaskCompletionSource<bool>();
				sentinel.ConnectionStateChanged += state => { if (state.IsConnected()) connected.TrySetResult(true); };
				sentinel.StartConnectionMaintainer();
				await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
				Assert.Equal(created.ID, sentinel.SentinelID);
			}

			await engine.DeleteSentinel(created.UniqueID);
			Assert.Equal(0, await engine.GetSentinelCount());
			await Assert.ThrowsAsync<ArgumentException>(() => engine.GetSentinelConfigLink(created.UniqueID));
		}

		[Fact]
		public async Task HubWithoutAccountRefusesSessionsOnSentinels()
		{
			ClientSentinelInfo sentinel = await ConnectedMagnetoWithSentinel();
			var refusals = new List<ISessionRefusedArgs>();
			engine.SessionRefusedEvent += args => refusals.Add(args);
			var statusBars = new List<ICloudConnectStatusBarArgs>();
			engine.CloudConnectStatusBarEvent += args => statusBars.Add(args);

			string collectorID = await engine.CreateNewTraceOnSentinel("127.0.0.1", string.Empty, TimeSpan.FromSeconds(1), sentinel.ID, false);
			await engine.CheckStatusAndUpdateCloudConnectTraceBar();

			Assert.Null(collectorID);
			Assert.Equal(0, engine.CollectorCount());
			Assert.Equal(sentinel.ID, refusals.Single().SentinelID);
			Assert.Equal(0, refusals.Single().SessionLimit);
			Assert.Equal(0, statusBars.Single().SessionLimit);
			Assert.Equal(0, statusBars.Single().RunningSessions);
		}

		[Fact]
		public async Task MessagesForASentinelReachItThroughTheHub()
		{
			ClientSentinelInfo created = await ConnectedMagnetoWithSentinel();
			Assert.True(MagHubConfigUrl.TryParse(await engine.GetSentinelConfigLink(created.UniqueID), out MagHubConfigUrl link));
			using (var sentinel = new SentinelClient(link))
			{
				var received = new BlockingCollection<object>();
				var connected = new TaskCompletionSource<bool>();
				sentinel.MessageReceived += message => received.Add(message);
				sentinel.ConnectionStateChanged += state => { if (state.IsConnected()) connected.TrySetResult(true); };
				sentinel.StartConnectionMaintainer();
				await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));

				await engine.KeepSentinelLndAlive(created.ID);
				Assert.True(engine.SendSentinelSupportTicketMessage(created.ID));

				Assert.True(received.TryTake(out object first, TimeSpan.FromSeconds(10)));
				Assert.Equal("magneto-1", Assert.IsType<LndKeepAliveMessage>(first).MagnetoUniqueID);
				Assert.True(received.TryTake(out object second, TimeSpan.FromSeconds(10)));
				Assert.Equal(created.ID, Assert.IsType<SupportTicketRequestMessage>(second).SentinelID);
			}
		}

		[Fact]
		public async Task AsSentinelTheEngineSendsASupportBundleWhenAsked()
		{
			using (var magneto = new MagnetoClient(MagHubConfigUrl.TryParse(MagnetoLink(hub.Url), out MagHubConfigUrl magnetoLink) ? magnetoLink : null))
			{
				var connected = new TaskCompletionSource<bool>();
				magneto.ConnectionStateChanged += state => { if (state.IsConnected()) connected.TrySetResult(true); };
				magneto.StartConnectionMaintainer();
				await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
				var sentinel = await magneto.CreateSentinel("branch");
				var sentinelStates = new BlockingCollection<int>();
				engine.SentinelClientConnectionChanged += args => sentinelStates.Add(args.State);

				engine.UseMagHubConfigUrl(magneto.GetSentinelConfigLink(sentinel));
				Assert.True(engine.IsSentinelEnabled());
				int state;
				do
				{
					Assert.True(sentinelStates.TryTake(out state, TimeSpan.FromSeconds(10)));
				}
				while (state != (int)MagHubClientConnectionState.Connected);

				magneto.PostOutboundMessage(new SupportTicketRequestMessage { SentinelID = sentinel.ID, MagnetoUniqueID = magneto.MagnetoUniqueID });
				for (int i = 0; i < 100 && hub.SupportBundles.Length == 0; i++)
				{
					await Task.Delay(100);
				}
				Assert.Contains("EmptySupportException", hub.SupportBundles.Single().ExceptionBundleJson);
			}
		}

		[Fact]
		public async Task ClearingTheConfigDropsTheMagneto()
		{
			engine.UseMagHubConfigUrl(MagnetoLink(hub.Url));
			WaitFor(MagHubClientConnectionState.Connected);
			var changes = new List<ICloudConnectConfigChangedArgs>();
			engine.CloudConnectConfigChangedEvent += args => changes.Add(args);

			engine.ClearCloudConnectConfig();

			Assert.False(engine.IsMagnetoEnabled());
			Assert.False(changes.Single().MagnetoEnabled);
			WaitFor(MagHubClientConnectionState.Disabled);
			Assert.Equal(MagHubClientConnectionState.Disabled, (await engine.GetMagnetoConnectionInfo()).ConnectionState);
			Assert.True(string.IsNullOrEmpty(engine.GetAgentConfigSettings().ConfigLinkID));
		}

		[Fact]
		public async Task UnreachableHubLeavesTheMagnetoDisconnectedWithTheReason()
		{
			var connected = new BlockingCollection<bool>();
			engine.MagnetoConnectionChanged += args => connected.Add(args.Connected);
			engine.UseMagHubConfigUrl(MagnetoLink("ws://127.0.0.1:" + TestPorts.FreePort() + "/"));

			WaitFor(MagHubClientConnectionState.Connecting);
			WaitFor(MagHubClientConnectionState.Disconnected);
			Assert.True(engine.IsMagnetoEnabled());
			var info = await engine.GetMagnetoConnectionInfo();
			Assert.Equal(MagHubClientConnectionState.Disconnected, info.ConnectionState);
			Assert.False(string.IsNullOrEmpty(info.LastConnectionErrorMessage));
			Assert.True(connected.TryTake(out bool first, TimeSpan.FromSeconds(10)));
			Assert.False(first);
			await Assert.ThrowsAsync<InvalidOperationException>(() => engine.CreateSentinel("office"));
			await Assert.ThrowsAsync<InvalidOperationException>(() => engine.CheckStatusAndUpdateCloudConnectTraceBar());
		}

		[Fact]
		public async Task FreeInstallIsRefusedCloudHostingWithoutAskingTheHub()
		{
			// The hub address leads to a bare listener: any request to the hub would show there.
			var hubAddress = new TcpListener(IPAddress.Loopback, 0);
			hubAddress.Start();
			using (var service = new EditorProvider(new LicenseRecordFile(Path.Combine(dir, "license.txt"))))
			{
				engine.GetCurrentLicense = () => (EditorScope)service.GetCurrent();
				engine.ReplaceNode.HubUrl = "ws://127.0.0.1:" + ((IPEndPoint)hubAddress.LocalEndpoint).Port + "/";

				string answer = await engine.EnableMagnetoFromLicense("me");

				Assert.Equal(LicenseStatusMode.Free, service.GetCurrent().EffectiveMode);
				Assert.Equal(EditorOptions.RegisterCommand(160658), answer);
				Assert.False(hubAddress.Pending());
				Assert.False(engine.IsMagnetoEnabled());
			}
			hubAddress.Stop();
		}

		[Fact]
		public async Task MagnetoHearsItsSentinelComeOnlineAndGoOffline()
		{
			ClientSentinelInfo created = await ConnectedMagnetoWithSentinel();
			var statuses = new BlockingCollection<IMagnetoSentinelOnlineStatusChangedArgs>();
			engine.MagnetoSentinelOnlineStatusChanged += args => statuses.Add(args);
			Assert.True(MagHubConfigUrl.TryParse(await engine.GetSentinelConfigLink(created.UniqueID), out MagHubConfigUrl link));

			using (var sentinel = new SentinelClient(link))
			{
				sentinel.StartConnectionMaintainer();
				Assert.True(statuses.TryTake(out var online, TimeSpan.FromSeconds(10)));
				Assert.Equal(created.UniqueID, online.SentinelUniqueID);
				Assert.True(online.IsOnline);
			}

			Assert.True(statuses.TryTake(out var offline, TimeSpan.FromSeconds(10)));
			Assert.Equal(created.UniqueID, offline.SentinelUniqueID);
			Assert.False(offline.IsOnline);
		}

		[Fact]
		public async Task SentinelDeletedOnTheHubIsDeactivated()
		{
			using (var magneto = new MagnetoClient(MagHubConfigUrl.TryParse(MagnetoLink(hub.Url), out MagHubConfigUrl magnetoLink) ? magnetoLink : null))
			{
				var up = new TaskCompletionSource<bool>();
				magneto.ConnectionStateChanged += state => { if (state.IsConnected()) up.TrySetResult(true); };
				magneto.StartConnectionMaintainer();
				await up.Task.WaitAsync(TimeSpan.FromSeconds(10));
				var sentinel = await magneto.CreateSentinel("branch");
				var connected = new BlockingCollection<bool>();
				engine.SentinelConnectionChanged += args => connected.Add(args.Connected);
				var deactivated = new TaskCompletionSource<FileHelper>();
				engine.CloudConnectDeactivated += args => deactivated.TrySetResult(args);

				engine.UseMagHubConfigUrl(magneto.GetSentinelConfigLink(sentinel));
				Assert.True(connected.TryTake(out bool first, TimeSpan.FromSeconds(10)) && first);
				await magneto.DeleteSentinel(sentinel.UniqueID);

				Assert.False((await deactivated.Task.WaitAsync(TimeSpan.FromSeconds(10))).ShouldUninstall);
				Assert.False(engine.IsSentinelEnabled());
				Assert.True(connected.TryTake(out bool last, TimeSpan.FromSeconds(10)));
				Assert.False(last);
			}
		}

		[Fact]
		public void LocalHostAndSampleSetBecomeHubMessages()
		{
			var hosts = new Hosts();
			Host gateway = hosts.GetOrAddHost(null, "gw", IPAddress.Parse("10.0.0.1"), string.Empty, null);
			gateway.AliasName = "Gateway";
			gateway.UpdateNumber = 42;
			Host target = hosts.GetOrAddHost(null, "target.example", IPAddress.Parse("192.0.2.10"), string.Empty, null);
			var context = new ConditionContext();
			var route = new RegistryTree(new[] { gateway, target });
			context.Routes.SaveFunction(route);
			var sample = new ComponentTree(true, new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc), TimeSpan.FromMilliseconds(2500.5), route) { DbID = 9 };
			sample.HostLatencies.IncreaseConnection(2, 20.5f);
			sample.HostLatencies.IncreaseConnection(1, 1.25f);

			var host = gateway.RegisterCommand();
			var set = sample.RegisterCommand();

			Assert.Equal((42L, gateway.HostID, "10.0.0.1", "gw", "Gateway"), (host.ObjectID, host.HostID, host.IPAddress, host.Hostname, host.Alias));
			Assert.Equal((9L, true, route.RouteID, 2501u), (set.ObjectID, set.IsStartTrace, set.RouteID, set.TraceInterval));
			var latencies = new float[set.Latencies.Length / 4];
			Buffer.BlockCopy(set.Latencies, 0, latencies, 0, set.Latencies.Length);
			Assert.Equal(new[] { 1.25f, 20.5f }, latencies);
		}

		/// <summary>
		/// The default product details with the data folder in the test's folder.
		/// </summary>
		internal class TempProductInfo : MemoryOptions
		{
			readonly AspectLoader defaults = new AspectLoader();
			readonly string folder;

			public TempProductInfo(string folder)
			{
				this.folder = folder;
			}

			public ProductOS ProductOS => defaults.ProductOS;
			public PartitionCollection AboutInfo => defaults.AboutInfo;
			public ExportPlatform PP2Platform => defaults.PP2Platform;
			public string AppDataFolder => folder;
			public string QuoteForm => defaults.QuoteForm;
			public string RegisterCommand => defaults.RegisterCommand;
			public string IncreaseConnection => defaults.IncreaseConnection;
		}
	}
}
