using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using CoreLib;
using Xunit;

namespace Engine.Tests
{
	/// <summary>
	/// Two network namespaces of the test's own (needs root and iproute2), joined by a veth pair and
	/// nothing else: the scanner's (198.51.100.1, default route to the device) and the device's
	/// (198.51.100.2, a MAC of a registered vendor, answering mDNS and SSDP). Discovery runs only in
	/// the scanner's namespace, through LanRunner (tests/LanRunner) under `ip netns exec`; the runner
	/// also refuses any namespace but a test one. The scanner's namespace resolves names from its own
	/// hosts file (/etc/netns). Local discovery and a sentinel's discovery run once, side by side.
	/// </summary>
	public sealed class LanTestNetwork : IDisposable
	{
		public const string Subnet = "198.51.100.0/28", ScannerAddress = "198.51.100.1", DeviceAddress = "198.51.100.2";
		public const string DeviceMac = "00:00:0c:5a:0b:01";
		const int Seconds = 8;
		readonly string scannerNs = "lndscan" + Environment.ProcessId, deviceNs = "lnddev" + Environment.ProcessId;
		readonly string hostNetns = new FileInfo("/proc/self/ns/net").LinkTarget;
		readonly Process device;

		public LanTestNetwork()
		{
			// The test addresses must name no host of this machine's own network.
			Utils.Mask subnet = Utils.Mask.Parse(Subnet);
			Assert.DoesNotContain(NetworkInterface.GetAllNetworkInterfaces().SelectMany(nic => nic.GetIPProperties().UnicastAddresses), unicast => subnet.Contains(unicast.Address));
			try
			{
				Ip($"netns add {scannerNs}");
				Ip($"netns add {deviceNs}");
				Ip($"-n {scannerNs} link add lndva type veth peer name lndvb netns {deviceNs}");
				Ip($"-n {deviceNs} link set lndvb address {DeviceMac}");
				foreach (var (ns, nic, address, peer) in new[] { (scannerNs, "lndva", ScannerAddress, DeviceAddress), (deviceNs, "lndvb", DeviceAddress, ScannerAddress) })
				{
					Ip($"-n {ns} addr add {address}/28 dev {nic}");
					Ip($"-n {ns} link set {nic} up");
					Ip($"-n {ns} link set lo up");
					Ip($"-n {ns} route add default via {peer}");
				}
				string etc = Directory.CreateDirectory("/etc/netns/" + scannerNs).FullName;
				File.WriteAllText(Path.Combine(etc, "hosts"), $"{ScannerAddress} lnd-scanner.test\n{DeviceAddress} lnd-device.test\n");
				File.WriteAllText(Path.Combine(etc, "resolv.conf"), "nameserver 127.0.0.1\n");

				device = Runner(deviceNs, $"device {DeviceAddress} {Subnet}");
				Assert.Equal("ready", device.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).Result);
				Task<Row[]> scan = Rows(Runner(scannerNs, $"scan {Seconds} {Subnet}"));
				Task<Row[]> sentinel = Rows(Runner(scannerNs, $"sentinel {Seconds} {Subnet}"));
				Scan = scan.Result;
				Sentinel = sentinel.Result;
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		/// <summary>Devices local discovery found.</summary>
		public Row[] Scan { get; }

		/// <summary>Devices the engine, as sentinel, sent the magneto.</summary>
		public Row[] Sentinel { get; }

		public void Dispose()
		{
			if (device != null)
			{
				device.StandardInput.Close();
				if (!device.WaitForExit(5000))
					device.Kill();
			}
			RunIp($"netns del {scannerNs}");
			RunIp($"netns del {deviceNs}");
			if (Directory.Exists("/etc/netns/" + scannerNs))
				Directory.Delete("/etc/netns/" + scannerNs, true);
			if (Directory.Exists("/etc/netns") && !Directory.EnumerateFileSystemEntries("/etc/netns").Any())
				Directory.Delete("/etc/netns");
		}

		static void Ip(string arguments)
		{
			string error = RunIp(arguments);
			Assert.True(error == null, "ip " + arguments + ": " + error);
		}

		/// <summary>Runs ip; the error text when it fails, else null.</summary>
		static string RunIp(string arguments)
		{
			using (Process ip = Process.Start(new ProcessStartInfo("ip", arguments) { RedirectStandardError = true }))
			{
				string error = ip.StandardError.ReadToEnd();
				ip.WaitForExit();
				return ip.ExitCode == 0 ? null : error;
			}
		}

		Process Runner(string ns, string arguments)
		{
			string runner = Path.Combine(AppContext.BaseDirectory, "LanRunner.dll");
			if (!File.Exists(runner))
				runner = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../LanRunner/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0/LanRunner.dll"));
			var start = new ProcessStartInfo("ip", $"netns exec {ns} dotnet \"{runner}\" {arguments}") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			start.Environment["LAN_HOST_NETNS"] = hostNetns;
			foreach (string proxy in new[] { "http_proxy", "https_proxy", "all_proxy", "HTTP_PROXY", "HTTPS_PROXY", "ALL_PROXY" })
				start.Environment.Remove(proxy);
			return Process.Start(start);
		}

		static async Task<Row[]> Rows(Process runner)
		{
			using (runner)
			{
				Task<string> error = runner.StandardError.ReadToEndAsync();
				string output;
				try
				{
					output = await runner.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(60));
				}
				finally
				{
					if (!runner.HasExited)
						runner.Kill();
				}
				await runner.WaitForExitAsync();
				Assert.True(runner.ExitCode == 0, "runner failed: " + await error);
				return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => new Row(line.Split('\t'))).ToArray();
			}
		}

		public sealed class Row
		{
			public Row(string[] fields)
			{
				(IP, Mac, Vendor, Hostname) = (fields[0], fields[1], fields[2], fields[5]);
				Protocols = fields[3].Split('|', StringSplitOptions.RemoveEmptyEntries);
				Descriptions = fields[4].Split('|', StringSplitOptions.RemoveEmptyEntries);
			}

			public string IP, Mac, Vendor, Hostname;
			public string[] Protocols, Descriptions;
		}
	}

	public class LanDiscoveryTests : IClassFixture<LanTestNetwork>
	{
		readonly LanTestNetwork network;

		public LanDiscoveryTests(LanTestNetwork network)
		{
			this.network = network;
		}

		LanTestNetwork.Row Device(IEnumerable<LanTestNetwork.Row> rows)
		{
			return Assert.Single(rows, row => row.IP == LanTestNetwork.DeviceAddress);
		}

		[Fact]
		public void SweepFindsTheTestHostWithItsMacAddressVendorAndName()
		{
			LanTestNetwork.Row device = Device(network.Scan);

			Assert.Contains(StringConstants.PROTO_SUBNET_SCAN_NAME, device.Protocols);
			Assert.Contains(StringConstants.PROTO_ARP_NAME, device.Protocols);
			Assert.Equal(PhysicalAddress.Parse(LanTestNetwork.DeviceMac).ToString(), device.Mac);
			Assert.Equal("Cisco Systems", device.Vendor);
			Assert.Equal("lnd-device.test", device.Hostname);
			Assert.Equal(new[] { LanTestNetwork.ScannerAddress, LanTestNetwork.DeviceAddress }, network.Scan.Select(row => row.IP).OrderBy(ip => ip));
		}

		[Fact]
		public void DeviceAnsweringMdnsShowsTheProtocolAndItsServiceName()
		{
			LanTestNetwork.Row device = Device(network.Scan);

			Assert.Contains(StringConstants.PROTO_MDNS_NAME, device.Protocols);
			Assert.Contains("lnd-device", device.Descriptions);
		}

		[Fact]
		public void DeviceAnsweringSsdpShowsTheProtocolAndItsFriendlyName()
		{
			LanTestNetwork.Row device = Device(network.Scan);

			Assert.Contains(StringConstants.PROTO_SSDP_NAME, device.Protocols);
			Assert.Contains("Test Media Box", device.Descriptions);
		}

		[Fact]
		public void SentinelSendsTheMagnetoWhatTheProtocolsItAskedForFound()
		{
			LanTestNetwork.Row device = Device(network.Sentinel);

			Assert.Equal(new[] { StringConstants.PROTO_ARP_NAME, StringConstants.PROTO_SUBNET_SCAN_NAME }, device.Protocols.OrderBy(name => name, StringComparer.Ordinal));
			Assert.Equal("Cisco Systems", device.Vendor);
			Assert.Equal("lnd-device.test", device.Hostname);
		}
	}
}
