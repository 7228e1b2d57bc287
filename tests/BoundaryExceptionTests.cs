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

		[Fact]
		public async Task ExceptionInTheStartedEngineReachesTheSubscribedClient()
		{
			using var engine = new EngineProcess();
			var proxy = new QueueEventArgs("StrandedServerException", engine.Connection.Transport);
			var received = new TaskCompletionSource<ExceptionBundle>();
			proxy.StrandedServerException += b => received.TrySetResult(b);

			engine.Server.ThrowTextException();

			var report = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
			Assert.True(report.WasServiceBoundaryException);
			Assert.Equal(new[] { "System.Exception: " + EditorOptions.RegisterCommand(91551) }, report.ExceptionMessages);
		}
	}
}
