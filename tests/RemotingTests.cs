using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Remoting;
using Remoting.Internal;
using Xunit;

namespace Engine.Tests
{
	public class RemotingTests
	{
		[Contract]
		public interface ITick
		{
			[Member(1)]
			string Text { get; set; }
		}

		[ConstructClass(ConstructType.DataContract)]
		public class Tick : ITick
		{
			public string Text { get; set; }
		}

		public class CounterService : RemotableService
		{
			public CounterService(IServerTransport transport) : base(transport, "counter", true)
			{
			}

			public event Action<ITick> Ticked;

			public async Task<int> AddAsync(int a, int b)
			{
				await Task.Yield();
				return a + b;
			}

			public void Fail()
			{
				throw new InvalidOperationException("no such counter");
			}

			public void Raise(string text)
			{
				Ticked?.Invoke(new Tick { Text = text });
			}
		}

		public class CounterProxy : Remotable
		{
			public CounterProxy(IClientTransport transport) : base("counter", transport)
			{
			}

			public event EventHandler<ITick> Ticked
			{
				add { SubscribeEvent(value, "Ticked"); }
				remove { UnsubscribeEvent(value, "Ticked"); }
			}

			public async Task<int> AddAsync(int a, int b)
			{
				return await DoRemoteFunctionAsync<int>(MethodBase.GetCurrentMethod(), a, b);
			}

			public void Fail()
			{
				DoRemoteFunction(GetMemberName("Fail"));
			}

			public void Raise(string text)
			{
				DoRemoteFunction("Raise", text);
			}
		}

		[Fact]
		public async Task CallResultExceptionAndEventCrossALoopbackConnection()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			using (var server = new TcpServerTransport(port))
			using (var service = new CounterService(server))
			using (var client = new TcpClientTransport(port))
			{
				var proxy = new CounterProxy(client);

				// Async proxy method: the name is recovered from the state machine; the Task result
				// is awaited on the server.
				Assert.Equal(5, await proxy.AddAsync(2, 3));

				var error = Assert.Throws<InvalidOperationException>(() => proxy.Fail());
				Assert.Equal("no such counter", error.Message);

				// Server delegate (ITick) relayed to a client EventHandler<ITick>: the proxy stands
				// in as sender.
				var received = new TaskCompletionSource<Tuple<object, string>>();
				proxy.Ticked += (sender, e) => received.TrySetResult(Tuple.Create(sender, e.Text));
				proxy.Raise("hop");
				var relayed = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
				Assert.Same(proxy, relayed.Item1);
				Assert.Equal("hop", relayed.Item2);
			}
		}
	}
}
