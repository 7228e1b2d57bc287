using System.Net;
using System.Net.Sockets;
using Xunit;

// The engine keeps process-wide state (product info, settings storage, licence service, debug
// overrides, the scripted generator), so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Engine.Tests
{
	internal static class TestPorts
	{
		/// <summary>
		/// A loopback port that was free a moment ago.
		/// </summary>
		internal static int FreePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}
	}
}
