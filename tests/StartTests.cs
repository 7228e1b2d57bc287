using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Engine.Start;
using Seldevel.Controller;
using Xunit;

namespace Engine.Tests
{
	public class StartTests
	{
		[Fact]
		public async Task ClientConnectsToTheStartedEngineListsConfigurationsAndCreatesATrace()
		{
			int port = TestPorts.FreePort();
			string data = Path.Combine(Path.GetTempPath(), "engine-start-" + Guid.NewGuid().ToString("N"));
			string start = Path.Combine(AppContext.BaseDirectory, "Engine.Start.dll");
			using (var engine = Process.Start(new ProcessStartInfo("dotnet", $"\"{start}\" --port {port} --data \"{data}\"") { RedirectStandardOutput = true, RedirectStandardError = true }))
			{
				try
				{
					Assert.Contains("listening", await engine.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)));
					ServerConnection connection = await Client.Connect(port);

					var configurations = connection.PingServer.GetConfigurations();
					Assert.NotEmpty(configurations);

					string collectorID = connection.PingServer.CreateNewTrace("127.0.0.1", IPAddress.Loopback, null, null, TimeSpan.FromSeconds(1), null, true);
					Assert.False(string.IsNullOrEmpty(collectorID));
					ICollector collector = connection.PingServer.GetCollectorByID(collectorID);
					Assert.Equal(IPAddress.Loopback, collector.TargetHost.IPAddress);
				}
				finally
				{
					engine.Kill();
					Directory.Delete(data, true);
				}
			}
		}
	}
}
