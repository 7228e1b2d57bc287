#if LAN_RUNNER
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using HubServer;
using Makaretu.Dns;
using MagHubClient;
using MagHubShared;
using MagHubShared.Data_Transfer_Objects;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using Seldevel.Licensing;
using Seldevel.Settings;

namespace LanRunner
{
	/// <summary>
	/// LanDiscoveryTests' runner, started with `ip netns exec` inside the test's own network namespaces
	/// and nowhere else (it refuses to run in the namespace of process 1, or beside an interface
	/// outside the given subnet):
	///   scan SECONDS SUBNET      local discovery (MenuItemType, every protocol)
	///   sentinel SECONDS SUBNET  the discovery a magneto asks this engine, as sentinel, to run (the
	///                            hub stand-in on this namespace's loopback carries the messages)
	///   device ADDRESS SUBNET    a device answering mDNS (_lndtest._tcp, "lnd-device") and SSDP
	///                            ("Test Media Box") until its input closes
	/// Found devices print at the end, one line each: IP, MAC, vendor, protocols, descriptions, host
	/// name, latency (tab-separated; lists joined with '|').
	/// </summary>
	public static class Program
	{
		public static async Task<int> Main(string[] args)
		{
			if (args.Length < 3 || !InTestNamespace(args[2]))
			{
				Console.Error.WriteLine("refused: not inside a test network namespace");
				return 2;
			}
			switch (args[0])
			{
				case "scan":
					return await Scan(TimeSpan.FromSeconds(int.Parse(args[1])));
				case "sentinel":
					return await Sentinel(TimeSpan.FromSeconds(int.Parse(args[1])));
				case "device":
					return await Device(IPAddress.Parse(args[1]));
			}
			return 2;
		}

		/// <summary>
		/// A network namespace other than the launcher's (LAN_HOST_NETNS, its /proc/self/ns/net link)
		/// and process 1's, with an interface in subnet and none (loopback aside) with an IPv4 address
		/// outside it.
		/// </summary>
		static bool InTestNamespace(string subnet)
		{
			string own = new FileInfo("/proc/self/ns/net").LinkTarget;
			string launcher = Environment.GetEnvironmentVariable("LAN_HOST_NETNS");
			if (own == null || string.IsNullOrEmpty(launcher) || own == launcher)
				return false;
			try
			{
				if (own == new FileInfo("/proc/1/ns/net").LinkTarget)
					return false;
			}
			catch (UnauthorizedAccessException)
			{
			}
			Utils.Mask mask = Utils.Mask.Parse(subnet);
			IPAddress[] addresses = NetworkInterface.GetAllNetworkInterfaces()
				.Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
				.SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
				.Select(unicast => unicast.Address)
				.Where(address => address.AddressFamily == AddressFamily.InterNetwork)
				.ToArray();
			return addresses.Length > 0 && addresses.All(mask.Contains);
		}

		static MenuItemType NewScanner()
		{
			return new MenuItemType(() => new IcmpSender(), () => new ArpScanner(), () => new HostnameResolver());
		}

		static async Task<int> Scan(TimeSpan time)
		{
			var rows = new ConcurrentDictionary<string, StoreOptions>();
			MenuItemType scanner = NewScanner();
			scanner.ShowIcon += change => rows[change.Item.IPString] = change.Item;
			scanner.RegisterCommand += error => Console.Error.WriteLine(error);
			scanner.DeviceDiscoveryEngine.IncreaseConnection();
			await scanner.DeviceDiscoveryEngine.RegisterCommand;
			scanner.ProcessResource();
			await Task.Delay(time);
			scanner.ReplaceNode();
			foreach (StoreOptions row in rows.Values)
				Print(row.IPString, row.IncreaseConnection?.ToString(), row.ShowIcon, row.DisconnectCondition, row.ProcessResource, row.ReduceControl, row.SearchStore);
			return 0;
		}

		static async Task<int> Sentinel(TimeSpan time)
		{
			string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lan-" + Guid.NewGuid().ToString("N"))).FullName;
			PageInvoker.IncreaseConnection(new ProductInfo(dir));
			var storage = new SettingStorage(dir, null);
			storage.EnsureDefaultSettingsCreated(LicenseStatusMode.Free);
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			var devices = new ConcurrentDictionary<string, LndDeviceData>();
			using (var hub = new HubStandIn(port))
			using (var engine = new PingServer(PageInvoker.ProductInfo, null, storage, null, () => { }, null, false))
			{
				hub.Start();
				engine.ListRegistry(NewScanner);
				MagHubConfigUrl.TryParse("x://config?mode=Magneto&hub=" + Uri.EscapeDataString(hub.Url) + "&id=magneto-lan", out MagHubConfigUrl link);
				using (var magneto = new MagnetoClient(link))
				{
					await Connected(magneto);
					SentinelInfo sentinel = await magneto.CreateSentinel("lan");
					var accepted = new TaskCompletionSource<bool>();
					magneto.MessageReceived += message =>
					{
						if (message is LndDataMessage data)
							foreach (LndDeviceData device in data.LndDevices)
								devices[device.IP] = device;
						else if (message is LndRequestAcceptedMessage)
							accepted.TrySetResult(true);
					};
					var sentinelUp = new TaskCompletionSource<bool>();
					engine.SentinelClientConnectionChanged += state => { if (state.State == (int)MagHubClientConnectionState.Connected) sentinelUp.TrySetResult(true); };
					engine.UseMagHubConfigUrl(magneto.GetSentinelConfigLink(sentinel));
					await sentinelUp.Task.WaitAsync(TimeSpan.FromSeconds(10));
					magneto.PostOutboundMessage(new LndRequestMessage { SentinelID = sentinel.ID, MagnetoUniqueID = magneto.MagnetoUniqueID, RequestGuid = Guid.NewGuid().ToString(), UseProtocolArp = true, UseProtocolSubnetPing = true });
					await accepted.Task.WaitAsync(TimeSpan.FromSeconds(10));
					await Task.Delay(time);
				}
			}
			foreach (LndDeviceData device in devices.Values)
				Print(device.IP, device.MacAddress, device.MacVendorInfo, device.DiscoveryProtocols, device.Descriptions, device.Hostname, device.ResponseLatency);
			Directory.Delete(dir, true);
			return 0;
		}

		static async Task Connected(ClientBase client)
		{
			var connected = new TaskCompletionSource<bool>();
			client.ConnectionStateChanged += state => { if (state.IsConnected()) connected.TrySetResult(true); };
			client.StartConnectionMaintainer();
			await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
		}

		static void Print(string ip, string mac, string vendor, string[] protocols, string[] descriptions, string hostname, float latency)
		{
			Console.WriteLine(string.Join("\t", ip, mac, vendor, string.Join("|", protocols ?? new string[0]),
				string.Join("|", descriptions ?? new string[0]), hostname, latency.ToString(System.Globalization.CultureInfo.InvariantCulture)));
		}

		static async Task<int> Device(IPAddress address)
		{
			const string description = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><friendlyName>Test Media Box</friendlyName></device></root>";
			var http = new TcpListener(address, 0);
			http.Start();
			string location = "http://" + address + ":" + ((IPEndPoint)http.LocalEndpoint).Port + "/device.xml";
			Task serving = Task.Run(async () =>
			{
				while (true)
					using (TcpClient client = await http.AcceptTcpClientAsync())
					using (NetworkStream stream = client.GetStream())
					{
						var reader = new StreamReader(stream, Encoding.ASCII);
						while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
						{
						}
						byte[] body = Encoding.UTF8.GetBytes(description);
						byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
						await stream.WriteAsync(head);
						await stream.WriteAsync(body);
					}
			});

			var ssdp = new UdpClient();
			ssdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			ssdp.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
			ssdp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"), address);
			Task answering = Task.Run(async () =>
			{
				byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=60\r\nST: upnp:rootdevice\r\nUSN: uuid:lnd-test::upnp:rootdevice\r\nSERVER: Linux UPnP/1.0 LndTest/1.0\r\nLOCATION: " + location + "\r\n\r\n");
				while (true)
				{
					UdpReceiveResult search = await ssdp.ReceiveAsync();
					if (Encoding.ASCII.GetString(search.Buffer).StartsWith("M-SEARCH", StringComparison.Ordinal))
						await ssdp.SendAsync(answer, answer.Length, search.RemoteEndPoint);
				}
			});

			using (var mdns = new ServiceDiscovery())
			{
				mdns.Advertise(new ServiceProfile("lnd-device", "_lndtest._tcp", 8080, new[] { address }));
				Console.WriteLine("ready");
				await Console.In.ReadToEndAsync();
			}
			return 0;
		}

		sealed class ProductInfo : MemoryOptions
		{
			readonly AspectLoader defaults = new AspectLoader();
			readonly string folder;

			public ProductInfo(string folder)
			{
				this.folder = folder;
			}

			public Seldevel.Common.ProductOS ProductOS => defaults.ProductOS;
			public PartitionCollection AboutInfo => defaults.AboutInfo;
			public ExportPlatform PP2Platform => defaults.PP2Platform;
			public string AppDataFolder => folder;
			public string QuoteForm => defaults.QuoteForm;
			public string RegisterCommand => defaults.RegisterCommand;
			public string IncreaseConnection => defaults.IncreaseConnection;
		}
	}
}
#endif
