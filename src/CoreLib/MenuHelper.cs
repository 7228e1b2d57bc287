/*
 * Runs one device-discovery request and reports what it finds to a SentinelClient. The constructor
 * starts a 20-second timer, calls DeviceDiscoveryEngine.IncreaseConnection and waits on that
 * engine's RegisterCommand task. Once that task completes, StartDiscovery configures the scanner
 * from the request's protocol flags, streams found devices in half-second batches as
 * LndDataMessage posts, and starts scanning. Dispose cancels a token whose callback tears down the
 * subscription, the scanner and the timer.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using MagHubClient;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;

namespace CoreLib {
	internal class MenuHelper : IDisposable {
		public event Action RegisterCommand;
		private readonly LndRequestMessage request;
		private readonly MenuItemType scanner;
		private readonly SentinelClient client;
		private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
		private IDisposable timeout;
		public MenuHelper(LndRequestMessage requestMessage, SentinelClient sentinelClient, MenuItemType deviceScanner) {
			request = requestMessage;
			client = sentinelClient;
			scanner = deviceScanner;
			ShowIcon();
			scanner.DeviceDiscoveryEngine.IncreaseConnection();
			// ContinueWith runs StartDiscovery after the task finishes, whether it succeeded,
			// faulted or was cancelled.
			Task c = scanner.DeviceDiscoveryEngine.RegisterCommand.ContinueWith(OnVendorLookupReady);
		}
		private void StartDiscovery() {
			scanner.categoryEnabled.RegisterCommand = request.UseProtocolArp;
			scanner.reasonEnabled.RegisterCommand = request.UseProtocolSubnetPing;
			scanner.dataMap.RegisterCommand = request.UseProtocolSsdp;
			scanner.previousAddress.RegisterCommand = request.UseProtocolZeroconf;
			IDisposable subscription = Observable.FromEvent<BookmarkSerializer, DriveCollection>(handler => scanner.ShowIcon += handler, handler => scanner.ShowIcon -= handler)
				.Select(found => new LndDeviceData {
					IP = found.Item.IPString,
					Hostname = found.Item.ReduceControl,
					MacAddress = found.Item.MacAddressString,
					MacVendorInfo = found.Item.ShowIcon,
					ResponseLatency = found.Item.SearchStore,
					Descriptions = found.Item.ProcessResource != null ? found.Item.ProcessResource.ToArray() : null,
					DiscoveryProtocols = found.Item.DisconnectCondition != null ? found.Item.DisconnectCondition.ToArray() : null
				})
				.Buffer(TimeSpan.FromMilliseconds(500))
				.Subscribe(devices => {
					if (devices.Any()) {
						// Within a batch, a device seen several times is sent once, keeping its
						// last report for that IP.
						LndDeviceData[] latest = devices.GroupBy(device => device.IP)
							.Select(group => group.Last()).ToArray();
						SendDevices(latest);
					}
				});
			scanner.ProcessResource();
			// If Dispose has already cancelled the token, Register runs this callback at once, so
			// a scanner started late is still torn down.
			cancellation.Token.Register(() => {
				subscription.Dispose();
				scanner.Dispose();
				IDisposable currentTimeout = timeout;
				if (currentTimeout != null) {
					currentTimeout.Dispose();
				}
			});
		}
		private void SendDevices(LndDeviceData[] devices) {
			if (client != null) {
				client.PostOutboundMessage(new LndDataMessage {SentinelID = client.SentinelID, LndDevices = devices, MagnetoUniqueID = request.MagnetoUniqueID, RequestGuid = request.RequestGuid});
			}
		}
		/// <summary>
		/// Replaces any pending timer, so calling it again restarts the 20-second countdown; the
		/// timer fires once and raises RegisterCommand.
		/// </summary>
		public void ShowIcon() {
			IDisposable previous = timeout;
			if (previous != null) {
				previous.Dispose();
			}
			timeout = Observable.Timer(TimeSpan.FromSeconds(20))
				.Subscribe(OnTimeout);
		}
		public void Dispose() {
			cancellation.Cancel();
		}
		private void OnVendorLookupReady(Task<MacAddressVendorLookup.AddressMatcher> lookupTask) {
			StartDiscovery();
		}
		private void OnTimeout(long tick) {
			// Copying the delegate first keeps a handler removed on another thread from causing a
			// null call.
			Action handler = RegisterCommand;
			if (handler != null) {
				handler.Invoke();
			}
		}
	}
}
