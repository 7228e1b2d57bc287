// Replaces the SsdpRadar package (not served): SSDP M-SEARCH over UDP multicast, answers streamed as
// devices, each with the friendly name from the description document its LOCATION points to.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Xml.Linq;

namespace SsdpRadar
{
	/// <summary>Part of a UPnP device description.</summary>
	public sealed class SsdpDeviceInfo
	{
		public string FriendlyName { get; internal set; }
	}

	/// <summary>One device that answered the search.</summary>
	public sealed class SsdpDevice
	{
		/// <summary>Address the answer came from.</summary>
		public IPAddress RemoteEndPoint { get; internal set; }

		/// <summary>SERVER header of the answer.</summary>
		public string Server { get; internal set; }

		/// <summary>Description read from the LOCATION URL; null when it could not be read.</summary>
		public SsdpDeviceInfo Info { get; internal set; }

		internal string Location;
	}

	public static class FinderService
	{
		private static readonly IPEndPoint MulticastEndPoint = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

		private static readonly TimeSpan DescriptionTimeout = TimeSpan.FromSeconds(2);

		private static readonly HttpClient Http = new HttpClient {Timeout = DescriptionTimeout};

		/// <summary>
		/// Sends the search searchCount times, searchInterval apart, and listens until searchTime has
		/// passed since the start. Each answering device (one per LOCATION) is posted once, after its
		/// description was read or failed; the block completes when the search ends, or faults when
		/// the socket fails.
		/// </summary>
		public static BufferBlock<SsdpDevice> StreamDevices(int searchCount, TimeSpan searchInterval, TimeSpan searchTime,
			CancellationToken cancellationToken)
		{
			var devices = new BufferBlock<SsdpDevice>();
			Task.Run(async () =>
			{
				try
				{
					await Search(devices, searchCount, searchInterval, searchTime, cancellationToken);
					devices.Complete();
				}
				catch (Exception e)
				{
					((IDataflowBlock) devices).Fault(e);
				}
			});
			return devices;
		}

		private static async Task Search(BufferBlock<SsdpDevice> devices, int searchCount, TimeSpan searchInterval,
			TimeSpan searchTime, CancellationToken cancellationToken)
		{
			var seen = new HashSet<string>();
			var describing = new List<Task>();
			using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
			using (var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
			{
				window.CancelAfter(searchTime);
				var sending = Send(udp, searchCount, searchInterval, window.Token);
				while (!window.IsCancellationRequested)
				{
					UdpReceiveResult result;
					try
					{
						result = await udp.ReceiveAsync(window.Token);
					}
					catch (OperationCanceledException)
					{
						break;
					}

					var headers = ParseResponse(result.Buffer);
					if (headers == null)
						continue;
					headers.TryGetValue("LOCATION", out var location);
					headers.TryGetValue("SERVER", out var server);
					if (!seen.Add(location ?? result.RemoteEndPoint.Address.ToString()))
						continue;
					var device = new SsdpDevice {RemoteEndPoint = result.RemoteEndPoint.Address, Server = server, Location = location};
					describing.Add(Describe(device, cancellationToken).ContinueWith(t => devices.Post(device)));
				}

				try
				{
					await sending;
				}
				catch (OperationCanceledException)
				{
				}
				await Task.WhenAll(describing);
			}
		}

		private static async Task Send(UdpClient udp, int searchCount, TimeSpan searchInterval, CancellationToken cancellationToken)
		{
			var request = Encoding.ASCII.GetBytes(
				"M-SEARCH * HTTP/1.1\r\n" +
				"HOST: 239.255.255.250:1900\r\n" +
				"MAN: \"ssdp:discover\"\r\n" +
				"MX: 2\r\n" +
				"ST: ssdp:all\r\n" +
				"\r\n");
			for (var i = 0; i < searchCount; i++)
			{
				if (i > 0)
					await Task.Delay(searchInterval, cancellationToken);
				await udp.SendAsync(request, MulticastEndPoint, cancellationToken);
			}
		}

		/// <summary>Headers of an "HTTP/1.1 200 OK" search answer, keys upper case; null for anything else.</summary>
		internal static Dictionary<string, string> ParseResponse(byte[] datagram)
		{
			var lines = Encoding.UTF8.GetString(datagram).Split(new[] {"\r\n", "\n"}, StringSplitOptions.None);
			if (!lines[0].StartsWith("HTTP/1.", StringComparison.OrdinalIgnoreCase) || !lines[0].Contains(" 200"))
				return null;
			var headers = new Dictionary<string, string>();
			for (var i = 1; i < lines.Length; i++)
			{
				var colon = lines[i].IndexOf(':');
				if (colon > 0)
					headers[lines[i].Substring(0, colon).Trim().ToUpperInvariant()] = lines[i].Substring(colon + 1).Trim();
			}
			return headers;
		}

		/// <summary>Reads friendlyName from the device description; leaves Info null on any failure.</summary>
		private static async Task Describe(SsdpDevice device, CancellationToken cancellationToken)
		{
			if (!Uri.TryCreate(device.Location, UriKind.Absolute, out var uri) ||
			    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
				return;
			try
			{
				var xml = XDocument.Parse(await Http.GetStringAsync(uri, cancellationToken));
				foreach (var element in xml.Descendants())
					if (element.Name.LocalName == "friendlyName" && element.Value.Trim().Length > 0)
					{
						device.Info = new SsdpDeviceInfo {FriendlyName = element.Value.Trim()};
						return;
					}
			}
			catch (Exception)
			{
			}
		}
	}
}
