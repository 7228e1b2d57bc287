using System;
using System.Threading.Tasks;
using CoreLib;
using Remoting.Internal;
using Seldevel.ExceptionManagement;
using Xunit;

namespace Engine.Tests
{
	public class BoundaryExceptionTests
	{
		[Fact]
		public async Task StrandedServerExceptionReachesTheClientProxyWithItsReport()
		{
			// Both ends register their serializers before they connect, as the engine and the client do.
			Seldevel.Common.RemoteHelper.Init(Remoting.ConstructType.Client);
			int port = TestPorts.FreePort();

			Exception thrown;
			try { throw new InvalidOperationException("collector lost"); } catch (Exception e) { thrown = e; }
			var bundle = new ExceptionBundle(thrown);

			using (var server = new TcpServerTransport(port))
			using (var client = new TcpClientTransport(port))
			{
				var service = new TextFileProvider(server);
				var proxy = new QueueEventArgs("StrandedServerException", client);
				var received = new TaskCompletionSource<ExceptionBundle>();
				proxy.StrandedServerException += b => received.TrySetResult(b);

				service.RegisterCommand(bundle);

				var relayed = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
				Assert.True(relayed.WasServiceBoundaryException);
				Assert.Equal(bundle.Id, relayed.Id);
				Assert.Equal(new[] { "System.InvalidOperationException: collector lost" }, relayed.ExceptionMessages);
				Assert.Equal(bundle.StackTraceHash, relayed.StackTraceHash);
				Assert.Contains(relayed.OriginalExceptionStackTraces, line => line.Contains(nameof(StrandedServerExceptionReachesTheClientProxyWithItsReport)));
			}
		}
	}
}
