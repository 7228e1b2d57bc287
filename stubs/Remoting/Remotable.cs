// Replaces the maker's missing Remoting library: remote services (server side) and their proxies
// (client side).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Remoting.Internal;

namespace Remoting
{
	/// <summary>
	/// Thrown on the client when the server knows no service under the name or ContractID called.
	/// </summary>
	public class ServiceNotFoundException : Exception
	{
		public ServiceNotFoundException(string message) : base(message)
		{
		}
	}

	public abstract class RemotableBase : IDisposable
	{
		/// <summary>
		/// Key of the remote object on its server: the service name for well-known services, else
		/// a generated ID.
		/// </summary>
		public string ContractID { get; set; }

		[JsonIgnore]
		public bool IsDisposed { get; private set; }

		public virtual void Dispose()
		{
			IsDisposed = true;
		}
	}

	/// <summary>
	/// Server object; its public methods, properties and events are callable by clients.
	/// </summary>
	public class RemotableService : RemotableBase
	{
		public RemotableService(IServerTransport transport, string name, bool wellKnown)
		{
			ContractID = wellKnown ? name : Guid.NewGuid().ToString("N");
			if (transport != null)
				Register((TcpServerTransport)transport);
		}

		[JsonIgnore]
		public IServerTransport Transport { get; private set; }

		// Remote names the service also answers under (a proxy sending hidden member names or
		// numeric event IDs): remote name to member name.
		internal readonly Dictionary<string, string> Aliases = new Dictionary<string, string>();

		/// <summary>
		/// Calls and event subscriptions under the remote name go to the member of that name.
		/// </summary>
		protected void AnswerAs(string remoteName, string memberName)
		{
			Aliases[remoteName] = memberName;
		}

		/// <summary>
		/// Subscriptions under the numeric event ID go to the event of that name.
		/// </summary>
		protected void AnswerAs(int remoteID, string memberName)
		{
			AnswerAs(remoteID.ToString(), memberName);
		}

		internal void Register(TcpServerTransport transport)
		{
			Transport = transport;
			transport.Services[ContractID] = this;
		}

		public override void Dispose()
		{
			(Transport as TcpServerTransport)?.Services.TryRemove(new KeyValuePair<string, RemotableService>(ContractID, this));
			base.Dispose();
		}
	}

	/// <summary>
	/// Client proxy: calls and event subscriptions go to the server object keyed by ContractID.
	/// Without a transport, calls do nothing and return default values.
	/// </summary>
	public class Remotable : RemotableBase
	{
		// Local handlers per remote event; the server holds one subscription per event and proxy.
		private readonly Dictionary<string, List<Delegate>> handlers = new Dictionary<string, List<Delegate>>();
		private readonly Dictionary<string, int> subscriptions = new Dictionary<string, int>();

		public Remotable()
		{
		}

		public Remotable(string name, IClientTransport transport)
		{
			ContractID = name;
			SetTransport(transport);
		}

		[JsonIgnore]
		public IClientTransport Transport { get; private set; }

		private TcpClientTransport Client => Transport as TcpClientTransport;

		/// <summary>
		/// Sets the transport and subscribes on it the events that already have handlers.
		/// </summary>
		public virtual void SetTransport(IClientTransport transport)
		{
			if (transport == Transport)
				return;
			Transport = transport;
			string[] names;
			lock (handlers)
			{
				subscriptions.Clear();
				names = handlers.Where(kv => kv.Value.Count > 0).Select(kv => kv.Key).ToArray();
			}
			foreach (var name in names)
				Subscribe(name);
		}

		public string GetMemberName(string name)
		{
			return name;
		}

		public void DoRemoteFunction(string memberName, params object[] args)
		{
			DoRemoteFunctionAsync<object>(memberName, args).GetAwaiter().GetResult();
		}

		public void DoRemoteFunction(MethodBase method, params object[] args)
		{
			DoRemoteFunction(NameOf(method), args);
		}

		public T DoRemoteFunction<T>(string memberName, params object[] args)
		{
			return DoRemoteFunctionAsync<T>(memberName, args).GetAwaiter().GetResult();
		}

		public T DoRemoteFunction<T>(MethodBase method, params object[] args)
		{
			return DoRemoteFunction<T>(NameOf(method), args);
		}

		public Task DoRemoteFunctionAsync(string memberName, params object[] args)
		{
			return DoRemoteFunctionAsync<object>(memberName, args);
		}

		public Task DoRemoteFunctionAsync(MethodBase method, params object[] args)
		{
			return DoRemoteFunctionAsync<object>(NameOf(method), args);
		}

		public Task<T> DoRemoteFunctionAsync<T>(MethodBase method, params object[] args)
		{
			return DoRemoteFunctionAsync<T>(NameOf(method), args);
		}

		public async Task<T> DoRemoteFunctionAsync<T>(string memberName, params object[] args)
		{
			var client = Client;
			if (client == null)
				return default(T);
			var result = await client.Request("call", ContractID, memberName, args ?? new object[0], 0).ConfigureAwait(false);
			return (T)client.Connection.FromWire(result, typeof(T));
		}

		/// <summary>
		/// In an async method the current method is the state machine's MoveNext; its declaring
		/// type is named after the original method ("&lt;Name&gt;d__N").
		/// </summary>
		private static string NameOf(MethodBase method)
		{
			var type = method.DeclaringType?.Name;
			if (method.Name == "MoveNext" && type != null && type.StartsWith("<") && type.IndexOf('>') > 1)
				return type.Substring(1, type.IndexOf('>') - 1);
			return method.Name;
		}

		public void SubscribeEvent(Delegate handler, string eventName)
		{
			AddHandler(eventName, handler, false);
		}

		/// <summary>
		/// A numeric event ID goes to the server as its decimal text.
		/// </summary>
		public void SubscribeEvent(Delegate handler, int eventID)
		{
			SubscribeEvent(handler, eventID.ToString());
		}

		/// <summary>
		/// The handler runs before the handlers added by SubscribeEvent.
		/// </summary>
		public void SubscribeEventFirstCalled(string eventName, Delegate handler)
		{
			AddHandler(eventName, handler, true);
		}

		public void UnsubscribeEvent(Delegate handler, string eventName)
		{
			int id = 0;
			lock (handlers)
			{
				if (handler == null || !handlers.TryGetValue(eventName, out var list) || !list.Remove(handler) || list.Count > 0)
					return;
				if (subscriptions.TryGetValue(eventName, out id))
					subscriptions.Remove(eventName);
			}
			if (id != 0)
				Client?.Unsubscribe(id);
		}

		public void UnsubscribeEvent(Delegate handler, int eventID)
		{
			UnsubscribeEvent(handler, eventID.ToString());
		}

		private void AddHandler(string eventName, Delegate handler, bool first)
		{
			if (handler == null)
				return;
			bool subscribe;
			lock (handlers)
			{
				if (!handlers.TryGetValue(eventName, out var list))
					handlers[eventName] = list = new List<Delegate>();
				subscribe = list.Count == 0;
				list.Insert(first ? 0 : list.Count, handler);
			}
			if (!subscribe)
				return;
			try
			{
				Subscribe(eventName);
			}
			catch
			{
				lock (handlers)
					handlers[eventName].Remove(handler);
				throw;
			}
		}

		private void Subscribe(string eventName)
		{
			var client = Client;
			if (client == null)
				return;
			int id = client.Subscribe(this, eventName);
			lock (handlers)
				subscriptions[eventName] = id;
		}

		/// <summary>
		/// Runs the local handlers of a relayed event. Arguments are matched from the end: missing
		/// leading parameters (the sender of an EventHandler) get this proxy or EventArgs.Empty,
		/// surplus leading server arguments are dropped, and each value is read as the handler's
		/// parameter type (its default when it does not fit).
		/// </summary>
		internal void Raise(string eventName, JArray args, HashSet<int> self, Connection connection)
		{
			Delegate[] list;
			lock (handlers)
			{
				if (!handlers.TryGetValue(eventName, out var l))
					return;
				list = l.ToArray();
			}
			foreach (var handler in list)
			{
				var ps = handler.GetType().GetMethod("Invoke").GetParameters();
				var values = new object[ps.Length];
				for (int i = 0; i < ps.Length; i++)
				{
					int j = i + args.Count - ps.Length;
					values[i] = Adapt(ps[i].ParameterType, j < 0 || self.Contains(j) ? null : args[j], j < 0 || self.Contains(j), connection);
				}
				handler.DynamicInvoke(values);
			}
		}

		private object Adapt(Type type, JToken value, bool sender, Connection connection)
		{
			if (sender && type.IsInstanceOfType(this))
				return this;
			if (value != null)
			{
				try
				{
					return connection.FromWire(value, type);
				}
				catch (Exception)
				{
				}
			}
			return type == typeof(EventArgs) ? EventArgs.Empty : type.IsValueType ? Activator.CreateInstance(type) : null;
		}

		public override void Dispose()
		{
			int[] ids;
			lock (handlers)
			{
				ids = subscriptions.Values.ToArray();
				subscriptions.Clear();
				handlers.Clear();
			}
			foreach (var id in ids)
				Client?.Unsubscribe(id);
			base.Dispose();
		}
	}
}
