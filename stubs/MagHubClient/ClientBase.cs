// Replaces the maker's MagHubClient library (not available): the connection all hub clients share.
// It keeps one WebSocket to the hub named by the config link and says Hello on it; the connection
// maintainer reconnects after a drop; the outbox sends queued messages whenever connected; replies
// are matched to requests by message ID, and every other incoming message goes to MessageReceived
// and to callers waiting for an expected response. Wire format: MagHubShared.Messaging.MessageEnvelope.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using MagHubShared;
using MagHubShared.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MagHubClient
{
	public abstract class ClientBase : IDisposable
	{
		private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
		private readonly object sync = new object();
		private readonly CancellationTokenSource stop = new CancellationTokenSource();
		private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
		private readonly ConcurrentDictionary<string, TaskCompletionSource<JToken>> replies = new ConcurrentDictionary<string, TaskCompletionSource<JToken>>();
		private readonly List<Func<object, bool>> waiters = new List<Func<object, bool>>();
		private TaskCompletionSource<bool> online = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		private ClientWebSocket socket;
		private Task maintainer;
		private bool disposed;

		protected ClientBase(MagHubConfigUrl configUrl)
		{
			ConfigUrl = configUrl ?? throw new ArgumentNullException(nameof(configUrl));
		}

		public MagHubConfigUrl ConfigUrl { get; }

		public MagHubClientConnectionState ConnectionState { get; private set; } = MagHubClientConnectionState.Disconnected;

		public bool IsConnected
		{
			get { return ConnectionState.IsConnected(); }
		}

		/// <summary>
		/// Why the last connection attempt failed or the last connection ended; null while connected.
		/// </summary>
		public string LastConnectionErrorMessage { get; private set; }

		public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);

		public event Action<MagHubClientConnectionState> ConnectionStateChanged;

		/// <summary>
		/// Incoming messages that answer no request: an instance of the MagHubShared message class the
		/// envelope names, or the envelope itself when it names none.
		/// </summary>
		public event Action<object> MessageReceived;

		/// <summary>
		/// Messages waiting to be sent; kept across reconnects.
		/// </summary>
		protected BufferBlock<object> Outbox { get; } = new BufferBlock<object>();

		public bool PostOutboundMessage(object message)
		{
			return Outbox.Post(message);
		}

		/// <summary>
		/// Starts connecting, and reconnecting after every drop, until the client is disposed. A
		/// second call does nothing.
		/// </summary>
		public void StartConnectionMaintainer()
		{
			lock (sync)
			{
				if (disposed || maintainer != null)
				{
					return;
				}
				maintainer = Task.Run(MaintainConnection);
				Task.Run(PumpOutbox);
			}
		}

		/// <summary>
		/// Sends the message and waits for the first incoming message of type T that isExpected
		/// accepts. Fails when the hub refuses the message, the connection drops or token is cancelled.
		/// </summary>
		public async Task<T> SendMessageWithExpectedResponse<T>(CancellationToken token, object message, Func<T, bool> isExpected)
		{
			if (!IsConnected)
			{
				throw new InvalidOperationException(NotConnectedText());
			}
			TaskCompletionSource<T> response = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
			Func<object, bool> waiter = incoming => incoming is T candidate && (isExpected == null || isExpected(candidate)) && response.TrySetResult(candidate);
			MessageEnvelope envelope = Wrap(message);
			TaskCompletionSource<JToken> refusal = new TaskCompletionSource<JToken>(TaskCreationOptions.RunContinuationsAsynchronously);
			lock (waiters)
			{
				waiters.Add(waiter);
			}
			replies[envelope.ID] = refusal;
			try
			{
				await Send(envelope, token);
				Task first = await Task.WhenAny(response.Task, refusal.Task).WaitAsync(token);
				if (first == refusal.Task)
				{
					await refusal.Task;
				}
				return await response.Task.WaitAsync(token);
			}
			finally
			{
				lock (waiters)
				{
					waiters.Remove(waiter);
				}
				replies.TryRemove(envelope.ID, out _);
			}
		}

		/// <summary>
		/// True when a WebSocket to url (ws, wss, http or https) opens within 10 seconds.
		/// </summary>
		public static async Task<bool> TestWebSockets(string url)
		{
			if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
			{
				return false;
			}
			UriBuilder builder = new UriBuilder(uri);
			if (uri.Scheme == "http")
			{
				builder.Scheme = "ws";
			}
			else if (uri.Scheme == "https")
			{
				builder.Scheme = "wss";
			}
			using (ClientWebSocket webSocket = new ClientWebSocket())
			using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
			{
				try
				{
					await webSocket.ConnectAsync(builder.Uri, timeout.Token);
				}
				catch (Exception)
				{
					return false;
				}
				try
				{
					await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, timeout.Token);
				}
				catch (Exception)
				{
				}
				return true;
			}
		}

		public void Dispose()
		{
			lock (sync)
			{
				if (disposed)
				{
					return;
				}
				disposed = true;
			}
			stop.Cancel();
			socket?.Abort();
			Outbox.Complete();
			FailReplies("The client was disposed.");
			SetState(MagHubClientConnectionState.Disabled, true);
		}

		/// <summary>
		/// Sends a request to the hub and returns the body of its reply; a refusal becomes an exception.
		/// </summary>
		protected async Task<JToken> Request(string type, object body)
		{
			if (!IsConnected)
			{
				throw new InvalidOperationException(NotConnectedText());
			}
			return await Exchange(type, body == null ? new JObject() : JToken.FromObject(body), CancellationToken.None);
		}

		/// <summary>
		/// Takes the hub's reply to Hello.
		/// </summary>
		protected virtual void OnHello(JToken reply)
		{
		}

		private async Task MaintainConnection()
		{
			while (!stop.IsCancellationRequested)
			{
				SetState(MagHubClientConnectionState.Connecting);
				ClientWebSocket webSocket = new ClientWebSocket();
				string reason = null;
				try
				{
					await webSocket.ConnectAsync(ConfigUrl.HubUri, stop.Token);
					socket = webSocket;
					Task<string> receiving = Receive(webSocket);
					JObject hello = new JObject { ["Mode"] = ConfigUrl.Mode.ToString(), ["ID"] = ConfigUrl.ID, ["Key"] = ConfigUrl.Key };
					OnHello(await Exchange(HubRequests.Hello, hello, stop.Token));
					LastConnectionErrorMessage = null;
					SetState(MagHubClientConnectionState.Connected);
					reason = await receiving;
				}
				catch (Exception ex)
				{
					reason = ex.Message;
				}
				finally
				{
					socket = null;
					webSocket.Abort();
					webSocket.Dispose();
				}
				if (stop.IsCancellationRequested)
				{
					break;
				}
				LastConnectionErrorMessage = reason;
				FailReplies(reason);
				SetState(MagHubClientConnectionState.Disconnected);
				try
				{
					await Task.Delay(ReconnectDelay, stop.Token);
				}
				catch (OperationCanceledException)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Reads frames until the connection ends, and returns why it ended.
		/// </summary>
		private async Task<string> Receive(ClientWebSocket webSocket)
		{
			byte[] buffer = new byte[16384];
			MemoryStream frame = new MemoryStream();
			try
			{
				while (true)
				{
					WebSocketReceiveResult result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
					if (result.MessageType == WebSocketMessageType.Close)
					{
						return string.IsNullOrEmpty(result.CloseStatusDescription) ? "The hub closed the connection." : result.CloseStatusDescription;
					}
					frame.Write(buffer, 0, result.Count);
					if (result.EndOfMessage)
					{
						string json = Encoding.UTF8.GetString(frame.GetBuffer(), 0, (int)frame.Length);
						frame.SetLength(0);
						Dispatch(JsonConvert.DeserializeObject<MessageEnvelope>(json));
					}
				}
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}

		private void Dispatch(MessageEnvelope envelope)
		{
			if (envelope.ReplyTo != null)
			{
				// A reply nobody waits for any more (timed out, or to an outbox message the hub took) is dropped.
				if (replies.TryRemove(envelope.ReplyTo, out TaskCompletionSource<JToken> reply))
				{
					if (envelope.Type == MessageEnvelope.ErrorType)
					{
						reply.TrySetException(new Exception((string)envelope.Body?["Message"] ?? "The hub refused the request."));
					}
					else
					{
						reply.TrySetResult(envelope.Body);
					}
				}
				return;
			}
			Type type = envelope.ResolveMessageType();
			object message = type == null ? envelope : (envelope.Body ?? new JObject()).ToObject(type);
			lock (waiters)
			{
				waiters.RemoveAll(waiter => waiter(message));
			}
			MessageReceived?.Invoke(message);
		}

		private async Task PumpOutbox()
		{
			MessageEnvelope envelope = null;
			while (!stop.IsCancellationRequested)
			{
				bool failed = false;
				try
				{
					// A message that cannot be serialized is dropped here.
					envelope = envelope ?? Wrap(await Outbox.ReceiveAsync(stop.Token));
					Task connected;
					lock (sync)
					{
						connected = online.Task;
					}
					await connected.WaitAsync(stop.Token);
					await Send(envelope, stop.Token);
					envelope = null;
				}
				catch (Exception) when (stop.IsCancellationRequested)
				{
					break;
				}
				catch (Exception)
				{
					// The connection went while sending: the message waits for the next one.
					failed = true;
				}
				if (failed)
				{
					try
					{
						await Task.Delay(200, stop.Token);
					}
					catch (OperationCanceledException)
					{
						break;
					}
				}
			}
		}

		private async Task<JToken> Exchange(string type, JToken body, CancellationToken token)
		{
			string id = Guid.NewGuid().ToString("N");
			TaskCompletionSource<JToken> reply = new TaskCompletionSource<JToken>(TaskCreationOptions.RunContinuationsAsynchronously);
			replies[id] = reply;
			try
			{
				using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token, stop.Token))
				{
					timeout.CancelAfter(RequestTimeout);
					await Send(new MessageEnvelope { ID = id, Type = type, Body = body }, timeout.Token);
					return await reply.Task.WaitAsync(timeout.Token);
				}
			}
			catch (OperationCanceledException) when (!token.IsCancellationRequested && !stop.IsCancellationRequested)
			{
				throw new TimeoutException(string.Format("The hub did not answer {0} within {1} s.", type, RequestTimeout.TotalSeconds));
			}
			finally
			{
				replies.TryRemove(id, out _);
			}
		}

		private async Task Send(MessageEnvelope envelope, CancellationToken token)
		{
			ClientWebSocket webSocket = socket;
			if (webSocket == null || webSocket.State != WebSocketState.Open)
			{
				throw new InvalidOperationException(NotConnectedText());
			}
			byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(envelope));
			await sendLock.WaitAsync(token);
			try
			{
				await webSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token);
			}
			finally
			{
				sendLock.Release();
			}
		}

		private static MessageEnvelope Wrap(object message)
		{
			return new MessageEnvelope { ID = Guid.NewGuid().ToString("N"), Type = message.GetType().Name, Body = JToken.FromObject(message) };
		}

		private void FailReplies(string reason)
		{
			foreach (string id in replies.Keys)
			{
				if (replies.TryRemove(id, out TaskCompletionSource<JToken> reply))
				{
					reply.TrySetException(new IOException(reason));
				}
			}
		}

		private void SetState(MagHubClientConnectionState state, bool disposing = false)
		{
			TaskCompletionSource<bool> reached = null;
			lock (sync)
			{
				if (ConnectionState == state || (disposed && !disposing))
				{
					return;
				}
				ConnectionState = state;
				if (state == MagHubClientConnectionState.Connected)
				{
					reached = online;
				}
				else if (online.Task.IsCompleted)
				{
					online = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
				}
			}
			reached?.TrySetResult(true);
			ConnectionStateChanged?.Invoke(state);
		}

		private string NotConnectedText()
		{
			string reason = LastConnectionErrorMessage;
			return reason == null ? "Not connected to the hub." : "Not connected to the hub: " + reason;
		}
	}
}
