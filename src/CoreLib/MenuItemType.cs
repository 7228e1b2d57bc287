/*
 * Runs device discovery across four protocol switches, either locally through the NetworkContext
 * scanners or remotely on a sentinel through IPingServer. ProcessResource or CloneStream starts a
 * run once CanStart allows it. Each run gets a fresh BookmarkCollection and
 * CancellationTokenSource, and changes reported by the collection are forwarded out through
 * ShowIcon. ReplaceNode ends the run by cancelling the token, which also triggers the remote
 * shutdown registered by CloneStream, then detaches and clears the collection. QuoteForm is raised
 * at start and at stop, and errors are raised through RegisterCommand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Seldevel;
using Seldevel.Controller;
using Seldevel.NetworkDiscovery;

namespace CoreLib
{
	public class MenuItemType : IDisposable
	{
		public event Action<Exception> RegisterCommand;
		public event Action<FunctionQueue> IncreaseConnection;
		public event Action QuoteForm;
		public event BookmarkSerializer ShowIcon;

		/// <summary>
		/// Protocol switches, each enabled at first; their RegisterCommand values choose which
		/// scanners run locally and which flags are sent to the sentinel.
		/// </summary>
		public readonly FunctionQueue reasonEnabled = new FunctionQueue(StringConstants.PROTO_SUBNET_SCAN_NAME, StringConstants.PROTO_SUBNET_SCAN_DESC);
		public readonly FunctionQueue previousAddress = new FunctionQueue(StringConstants.PROTO_MDNS_NAME, StringConstants.PROTO_MDNS_DESC);
		public readonly FunctionQueue dataMap = new FunctionQueue(StringConstants.PROTO_SSDP_NAME, StringConstants.PROTO_SSDP_DESC);
		public readonly FunctionQueue categoryEnabled = new FunctionQueue(StringConstants.PROTO_ARP_NAME, StringConstants.PROTO_ARP_DESC);
		/// <summary>
		/// The four switches together, used by CanStart to require at least one enabled.
		/// </summary>
		public readonly FunctionQueue[] agn;

		/// <summary>
		/// Per-run state: created when a run starts and set to null by ReplaceNode.
		/// </summary>
		BookmarkCollection collection;
		CancellationTokenSource cancellation;

		public MenuItemType(Func<OptionsProvider> icmpSenderFactory, Func<BitmapProvider> arpScannerFactory, Func<MethodStream> hostnameResolverFactory)
		{
			DeviceDiscoveryEngine = new NetworkContext(icmpSenderFactory, arpScannerFactory, hostnameResolverFactory);
			agn = new[]
			{
				this.reasonEnabled,
				this.previousAddress,
				this.dataMap,
				categoryEnabled,
			};
			Utils.OutlineSiteSelectionType.IncreaseConnection(agn, SubscribeProtocol);
		}

		bool isRunning;
		public bool IsRunning
		{
			get
			{
				return isRunning;
			}
			private set
			{
				isRunning = value;
			}
		}
		public NetworkContext DeviceDiscoveryEngine { get; private set; }

		private void OnProtocolChanged(FunctionQueue protocol)
		{
			IncreaseConnection?.Invoke(protocol);
		}

		private void OnItemChanged(DriveCollection change)
		{
			ShowIcon?.Invoke(change);
		}

		public void Dispose()
		{
			ReplaceNode();
		}

		/// <summary>
		/// Refuses to start while a run is active; if every switch is off, it reports an error
		/// through RegisterCommand instead.
		/// </summary>
		private bool CanStart()
		{
			if (IsRunning)
				return false;

			if (agn.All(protocol => !protocol.RegisterCommand))
			{
				RegisterCommand?.Invoke(new Exception("ERROR SELECT ONE"));
				return false;
			}

			return true;
		}

		public async Task CloneStream(IPingServer pingServer, long sentinelId)
		{
			if (!CanStart())
				return;

			IsRunning = true;
			cancellation = new CancellationTokenSource();
			collection = new BookmarkCollection();
			collection.RegisterCommand += OnItemChanged;
			QuoteForm?.Invoke();

			// Keeps only device reports for this sentinel id; the subscription is disposed on
			// cancellation or when the remote start fails.
			var deviceSub = Observable.FromEvent<SentinelLndDeviceDataReceived, ISentinelLndDeviceDataArgs>(
					handler => pingServer.SentinelLndDeviceDataReceived += handler,
					handler => pingServer.SentinelLndDeviceDataReceived -= handler)
				.Where(wl => wl.SentinelID == sentinelId)
				.Subscribe(wl =>
				{
					var ip = IPAddress.Parse(wl.IP);
					PhysicalAddress mac;
					// MAC text is colon-separated hex pairs, so "0A:1B" becomes bytes 0x0A and
					// 0x1B; a null or empty value gives PhysicalAddress.None.
					if (!string.IsNullOrEmpty(wl.MacAddress))
						mac = new PhysicalAddress(wl.MacAddress.Split(':').Select(m => Convert.ToByte(m, 16)).ToArray());
					else
						mac = PhysicalAddress.None;

					// The collection is null once ReplaceNode has run. The first delegate builds a
					// new StoreOptions, and the second copies the same report fields onto an
					// existing one and returns true.
					collection?.IncreaseConnection(ip, () => new StoreOptions(ip)
					{
						ProcessResource = wl.Descriptions,
						ReduceControl = wl.Hostname,
						DisconnectCondition = wl.DiscoveryProtocols,
						ShowIcon = wl.MacVendorInfo,
						IncreaseConnection = mac,
						SearchStore = wl.ResponseLatency,
					}, (netDev) =>
					{
						netDev.ProcessResource = wl.Descriptions;
						netDev.ReduceControl = wl.Hostname;
						netDev.DisconnectCondition = wl.DiscoveryProtocols;
						netDev.ShowIcon = wl.MacVendorInfo;
						netDev.IncreaseConnection = mac;
						netDev.SearchStore = wl.ResponseLatency;
						return true;
					}, sentinelId);
				});
			// A new id names this remote session so StopLndOnSentinel can end exactly this one.
			var sentinelLndID = Guid.NewGuid().ToString();
			try
			{
				// Flags are passed as ARP, SSDP, subnet scan, then mDNS switch.
				await pingServer.StartLndOnSentinel(
						sentinelId,
						sentinelLndID,
						categoryEnabled.RegisterCommand,
						dataMap.RegisterCommand,
						reasonEnabled.RegisterCommand,
						previousAddress.RegisterCommand
					);
			}
			catch
			{
				// On a failed start, the device subscription and the run are torn down before the
				// exception is rethrown to the caller.
				deviceSub?.Dispose();
				ReplaceNode();
				throw;
			}
			// Each 5-second tick starts a KeepAlive call until shutdownSub is disposed.
			var shutdownSub = Observable.Interval(TimeSpan.FromSeconds(5))
				 .Select(wl => KeepAlive(pingServer, sentinelId).ToObservable())
				 .Subscribe();
			// Tied to the run's token, so ReplaceNode's Cancel drops both subscriptions and stops
			// the remote session; any failure there is raised through RegisterCommand.
			var reg = cancellation.Token.Register(async () =>
			{
				try
				{
					deviceSub?.Dispose();
					shutdownSub?.Dispose();
					await pingServer.StopLndOnSentinel(sentinelId, sentinelLndID);
				}
				catch (Exception exc)
				{
					RegisterCommand?.Invoke(exc);
				}
			});
		}

		private static async Task KeepAlive(IPingServer pingServer, long sentinelId)
		{
			await pingServer.KeepSentinelLndAlive(sentinelId);
		}

		/// <summary>
		/// Local run: starts the scanners against the new collection and token, then raises
		/// QuoteForm.
		/// </summary>
		public void ProcessResource()
		{
			if (!CanStart())
				return;

			IsRunning = true;
			cancellation = new CancellationTokenSource();
			collection = new BookmarkCollection();
			collection.RegisterCommand += OnItemChanged;
			RunScanners(collection, cancellation.Token);
			QuoteForm?.Invoke();
		}

		public void ReplaceNode()
		{
			// Does nothing without an active run, so Dispose and repeated calls have no further
			// effect.
			if (IsRunning)
			{
				IsRunning = false;
				try
				{
					// Exceptions from Cancel are swallowed so that teardown still detaches the
					// collection and raises QuoteForm.
					cancellation.Cancel();
				}
				catch
				{ }
				cancellation = null;
				collection.RegisterCommand -= OnItemChanged;
				collection.QuoteForm();
				collection = null;
				QuoteForm?.Invoke();
			}
		}

		public System.Collections.Generic.IEnumerable<string> ReduceControl()
		{
			// Null when no run is active.
			return collection?.ShowIcon();
		}

		private void OnScanError(Exception error)
		{
			// Socket, network-information and interface errors are dropped silently; any other
			// exception is raised through RegisterCommand.
			if (error is SocketException)
			{ }
			else if (error is NetworkInformationException)
			{ }
			else if (error is NetworkInterfaceException)
			{ }
			else
				RegisterCommand?.Invoke(error);
		}

		private void RunScanners(BookmarkCollection target, CancellationToken token)
		{
			// InsertToolbar's task starts whatever the switches say; the other four start only
			// when their switch is on, and each is passed with OnScanError.
			Utils.QueueEventArgsSelectionType.QuoteForm(DeviceDiscoveryEngine.InsertToolbar(target, token), OnScanError);

			if (this.reasonEnabled.RegisterCommand)
				Utils.QueueEventArgsSelectionType.QuoteForm(DeviceDiscoveryEngine.DisconnectCondition(target, token), OnScanError);
			if (this.previousAddress.RegisterCommand)
				Utils.QueueEventArgsSelectionType.QuoteForm(DeviceDiscoveryEngine.SaveFunction(target, token), OnScanError);
			if (dataMap.RegisterCommand)
				Utils.QueueEventArgsSelectionType.QuoteForm(DeviceDiscoveryEngine.SearchStore(target, token), OnScanError);
			if (categoryEnabled.RegisterCommand)
				Utils.QueueEventArgsSelectionType.QuoteForm(DeviceDiscoveryEngine.ShowIcon(target, token), OnScanError);
		}

		/// <summary>
		/// Forwards this switch's toggles through the class's own IncreaseConnection event.
		/// </summary>
		private void SubscribeProtocol(FunctionQueue protocol)
		{
			protocol.IncreaseConnection += OnProtocolChanged;
		}
	}
}
