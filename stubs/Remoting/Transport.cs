// Replaces the maker's missing Remoting library: transports. TCP on 127.0.0.1, frames of a 4-byte
// little-endian length followed by UTF-8 JSON.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Remoting
{
	public enum ConnectionState
	{
		Disconnected,
		ForcefullyDisconnected
	}

	public interface IServerTransport
	{
	}

	public interface IClientTransport
	{
		event Action<IClientTransport, ConnectionState> ConnectionChangedEvent;
	}
}

namespace Remoting.Internal
{
	/// <summary>
	/// Serves the registered RemotableService objects to clients connecting to 127.0.0.1:port.
	/// </summary>
	public sealed class TcpServerTransport : IServerTransport, IDisposable
	{
		private readonly TcpListener listener;
		private readonly ConcurrentDictionary<Connection, bool> connections = new ConcurrentDictionary<Connection, bool>();

		internal readonly ConcurrentDictionary<string, RemotableService> Services = new ConcurrentDictionary<string, RemotableService>();

		public TcpServerTransport(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Task.Run(AcceptLoop);
		}

		private async Task AcceptLoop()
		{
			while (true)
			{
				TcpClient tcp;
				try
				{
					tcp = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
				}
				catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
				{
					return;
				}
				var connection = new Connection(tcp) { Server = this };
				connections[connection] = true;
				connection.Received += m => Task.Run(() => Handle(connection, m));
				connection.Closed += () =>
				{
					connections.TryRemove(connection, out _);
					connection.DropSubscriptions();
				};
				connection.Start();
			}
		}

		private async Task Handle(Connection connection, JObject message)
		{
			var reply = new JObject { ["k"] = "ret", ["id"] = message["id"] };
			try
			{
				var kind = (string)message["k"];
				var key = (string)message["svc"];
				if (kind == "unsub")
					connection.Unsubscribe((int)message["h"]);
				else if (!Services.TryGetValue(key ?? "", out var service))
					throw new ServiceNotFoundException("No remote service registered as '" + key + "'.");
				else if (kind == "sub")
					connection.Subscribe(service, (string)message["m"], (int)message["h"]);
				else
					reply["v"] = connection.ToWire(await Dispatcher.Invoke(connection, service, (string)message["m"], (JArray)message["a"], (JArray)message["t"]).ConfigureAwait(false));
			}
			catch (Exception e)
			{
				while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null)
					e = e.InnerException;
				reply["e"] = Wire.TypeName(e.GetType());
				reply["msg"] = e.Message;
			}
			connection.TrySend(reply);
		}

		public void Dispose()
		{
			listener.Stop();
			foreach (var connection in connections.Keys)
				connection.Close();
		}
	}

	/// <summary>
	/// Connection to a TcpServerTransport on 127.0.0.1:port.
	/// </summary>
	public sealed class TcpClientTransport : IClientTransport, IDisposable
	{
		private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> pending = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
		private readonly ConcurrentDictionary<int, Tuple<Remotable, string>> subscriptions = new ConcurrentDictionary<int, Tuple<Remotable, string>>();
		private int nextID;
		private bool disposed;
		// Relayed events run one after another, off the reading thread so handlers may call back.
		private Task events = Task.CompletedTask;

		internal readonly Connection Connection;

		public event Action<IClientTransport, ConnectionState> ConnectionChangedEvent;

		public TcpClientTransport(int port)
		{
			var tcp = new TcpClient();
			tcp.Connect(IPAddress.Loopback, port);
			Connection = new Connection(tcp) { Client = this };
			Connection.Received += OnMessage;
			Connection.Closed += OnClosed;
			Connection.Start();
		}

		internal async Task<JToken> Request(string kind, string key, string member, object[] args, int handler)
		{
			int id = Interlocked.Increment(ref nextID);
			var message = new JObject { ["k"] = kind, ["id"] = id, ["svc"] = key, ["m"] = member, ["h"] = handler };
			if (args != null)
			{
				message["a"] = new JArray(args.Select(Connection.ToWire));
				message["t"] = new JArray(args.Select(a => a == null ? null : Wire.TypeName(a.GetType())));
			}
			var reply = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
			pending[id] = reply;
			try
			{
				Connection.Send(message);
			}
			catch
			{
				pending.TryRemove(id, out _);
				throw;
			}
			var result = await reply.Task.ConfigureAwait(false);
			if (result["e"] != null)
				throw Wire.MakeException((string)result["e"], (string)result["msg"]);
			return result["v"];
		}

		internal int Subscribe(Remotable proxy, string eventName)
		{
			int id = Interlocked.Increment(ref nextID);
			subscriptions[id] = Tuple.Create(proxy, eventName);
			try
			{
				Request("sub", proxy.ContractID, eventName, null, id).GetAwaiter().GetResult();
			}
			catch
			{
				subscriptions.TryRemove(id, out _);
				throw;
			}
			return id;
		}

		internal void Unsubscribe(int id)
		{
			if (subscriptions.TryRemove(id, out _) && !Connection.IsClosed)
				Request("unsub", null, null, null, id).GetAwaiter().GetResult();
		}

		private void OnMessage(JObject message)
		{
			if ((string)message["k"] == "ret")
			{
				if (pending.TryRemove((int)message["id"], out var reply))
					reply.SetResult(message);
			}
			else if (subscriptions.TryGetValue((int)message["h"], out var target))
			{
				var self = new HashSet<int>(message["s"].Select(t => (int)t));
				lock (pending)
					events = events.ContinueWith(_ => target.Item1.Raise(target.Item2, (JArray)message["a"], self, Connection));
			}
		}

		private void OnClosed()
		{
			foreach (var id in pending.Keys)
				if (pending.TryRemove(id, out var reply))
					reply.SetException(new IOException("The remoting connection was closed."));
			ConnectionChangedEvent?.Invoke(this, disposed ? ConnectionState.Disconnected : ConnectionState.ForcefullyDisconnected);
		}

		public void Dispose()
		{
			disposed = true;
			Connection.Close();
		}
	}

	/// <summary>
	/// One TCP connection: framing, a reading thread, and the JSON serializer of its side.
	/// </summary>
	internal sealed class Connection
	{
		private readonly TcpClient tcp;
		private readonly Stream stream;
		private readonly object sendLock = new object();
		// Server side: event subscriptions of this client, by the client's handler ID.
		private readonly ConcurrentDictionary<int, Tuple<object, EventInfo, Delegate>> subscriptions = new ConcurrentDictionary<int, Tuple<object, EventInfo, Delegate>>();
		private int closed;

		internal readonly JsonSerializer Json;
		internal TcpServerTransport Server;
		internal TcpClientTransport Client;
		internal event Action<JObject> Received;
		internal event Action Closed;

		internal Connection(TcpClient tcp)
		{
			this.tcp = tcp;
			tcp.NoDelay = true;
			stream = tcp.GetStream();
			Json = Wire.CreateSerializer(this);
		}

		internal bool IsClosed => closed != 0;

		internal void Start()
		{
			Task.Factory.StartNew(ReadLoop, TaskCreationOptions.LongRunning);
		}

		private void ReadLoop()
		{
			try
			{
				var length = new byte[4];
				while (true)
				{
					stream.ReadExactly(length);
					var frame = new byte[BitConverter.ToInt32(length, 0)];
					stream.ReadExactly(frame);
					Received?.Invoke(JObject.Parse(Encoding.UTF8.GetString(frame)));
				}
			}
			catch (Exception)
			{
				// End of stream, a closed socket or a bad frame: the connection is over.
				Close();
			}
		}

		internal void Send(JObject message)
		{
			if (IsClosed)
				throw new IOException("The remoting connection is closed.");
			var frame = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
			lock (sendLock)
			{
				stream.Write(BitConverter.GetBytes(frame.Length), 0, 4);
				stream.Write(frame, 0, frame.Length);
			}
		}

		internal bool TrySend(JObject message)
		{
			try
			{
				Send(message);
				return true;
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException)
			{
				return false;
			}
		}

		internal void Close()
		{
			if (Interlocked.Exchange(ref closed, 1) != 0)
				return;
			tcp.Close();
			Closed?.Invoke();
		}

		internal JToken ToWire(object value)
		{
			if (value == null)
				return JValue.CreateNull();
			using (var writer = new JTokenWriter())
			{
				// Declared as object, so objects carry their type name ("$type"); collections do not.
				Json.Serialize(writer, value, value is System.Collections.IEnumerable && !(value is string) ? value.GetType() : typeof(object));
				return writer.Token;
			}
		}

		internal object FromWire(JToken value, Type type)
		{
			if (type == typeof(Task))
				return Task.CompletedTask;
			if (value == null || value.Type == JTokenType.Null)
				return type.IsValueType ? Activator.CreateInstance(type) : null;
			return value.ToObject(type, Json);
		}

		/// <summary>
		/// Attaches to the server object's event a handler that relays its arguments to the client;
		/// an argument that is the object itself goes as a marker (the client puts its proxy there).
		/// A remote name the service answers as an event goes to that event; a name the object
		/// publishes no event under attaches nothing, so that handler never runs.
		/// </summary>
		internal void Subscribe(object target, string eventName, int id)
		{
			if (target is RemotableService service && service.Aliases.TryGetValue(eventName, out var member))
				eventName = member;
			var info = target.GetType().GetEvent(eventName);
			if (info == null)
				return;
			var ps = info.EventHandlerType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
			Action<object[]> relay = args => TrySend(new JObject
			{
				["k"] = "evt",
				["h"] = id,
				["a"] = new JArray(args.Select(a => ReferenceEquals(a, target) ? JValue.CreateNull() : ToWire(a))),
				["s"] = new JArray(Enumerable.Range(0, args.Length).Where(i => ReferenceEquals(args[i], target)))
			});
			var body = Expression.Invoke(Expression.Constant(relay), Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object)))));
			var handler = Expression.Lambda(info.EventHandlerType, body, ps).Compile();
			info.AddEventHandler(target, handler);
			subscriptions[id] = Tuple.Create(target, info, handler);
		}

		internal void Unsubscribe(int id)
		{
			if (subscriptions.TryRemove(id, out var s))
				s.Item2.RemoveEventHandler(s.Item1, s.Item3);
		}

		internal void DropSubscriptions()
		{
			foreach (var id in subscriptions.Keys)
				Unsubscribe(id);
		}
	}
}
