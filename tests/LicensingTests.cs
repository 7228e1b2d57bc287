using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CoreLib;
using LicenseServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Engine.Tests
{
	[Collection("Licence server override")]
	public class LicensingTests
	{
		internal static int FreePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		[Fact]
		public async Task KeyCodeIsRefusedThroughTheOverrideAddress()
		{
			// The debug override points the licence-server client at the refusing stand-in.
			using (var server = new RefusingLicenseServer(FreePort()))
			{
				ConditionService.RegisterCommand = new JObject { [EditorOptions.RegisterCommand(60671)] = server.Address.ToString() };
				try
				{
					PaneInvoker client = new LicenseServerClient();
					await Assert.ThrowsAsync<HttpRequestException>(() => client.IncreaseConnection("ABCD-1234-EFGH", true));
					Assert.Equal(1, server.Requests);
				}
				finally
				{
					ConditionService.RegisterCommand = null;
				}
			}
		}

		[Fact]
		public void BundleWithBadSignatureIsNotValid()
		{
			// A bundle naming a Professional licence for this key, signed with bytes that are no
			// signature: the payload is read but ValidSignature stays false.
			var payload = new StringBuilder()
				.Append(EditorOptions.RegisterCommand(63782)).Append("=3\n")
				.Append(EditorOptions.RegisterCommand(63818)).Append("=ABCD-1234-EFGH\n")
				.Append(EditorOptions.RegisterCommand(63723)).Append("=machine\n")
				.ToString();
			string bundleText = EditorOptions.RegisterCommand(63666) + "=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "\n"
				+ EditorOptions.RegisterCommand(63673) + "=" + Convert.ToBase64String(new byte[64]) + "\n";

			var bundle = DirectoryList.SearchProcess(bundleText, "machine", true);

			Assert.Equal("ABCD-1234-EFGH", bundle.LicenseKey);
			Assert.Equal(Seldevel.Licensing.LicenseStatusMode.Professional, bundle.Edition);
			Assert.False(bundle.ValidSignature);
		}
	}
}
