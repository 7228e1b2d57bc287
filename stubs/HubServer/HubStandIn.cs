// Stands in for the cloud hub server (not available) so the MagHubClient clients have something to
// talk to: a plain WebSocket server on 127.0.0.1. It takes each client's Hello (a sentinel must be
// one created here, with its key), answers the hub requests (HubRequests) from an in-memory store,
// passes messages between a magneto and its sentinels (by SentinelID one way, by MagnetoUniqueID
// the other), tells magnetos when a sentinel comes online or goes offline and a sentinel when it is
// deleted, keeps the support bundles sentinels send and answers anything else with an error. It
// holds no account: no session is entitled, so every session request is refused. Wire format: MagHubShared.Messaging.MessageEnvelope.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MagHubShared;
using MagHubShared.Data_Transfer_Objects;
using MagHubShared.Messaging;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HubServer
{
	public sealed class HubStandIn : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly object sync = new object();
		private readonly List<SentinelInfo> sentinels = new List<SentinelInfo>();
		private readonly List<Connection> connections = new List<Connection>();
		private readonly Dictionary<string, string> autoSentinelConfigLinks = new Dictionary<string, string>();
		private readonly List<ExceptionBundleMessageData> supportBundles = new List<ExceptionBundleMessageData>();
		private long lastSentinelID;

		public HubStandIn(int port)
		{
			Port = port;
			listener.Prefixes.Add(string.Format(CultureInfo.InvariantCulture, "http://127.0.0.1:{0}/", port));
		}

		public int Port { get; }

		/// <summary>
		/// The address to give as hub in a config link.
		/// </summary>
		public string Url
		{
			get { return string.Format(CultureInfo.InvariantCulture, "ws://127.0.0.1:{0}/", Port); }
		}

		/// <summary>
		/// The support bundles sentinels sent, oldest first.
		/// </summary>
		public ExceptionBundleMessageData[] SupportBundles
		{
			get
			{
				lock (sync)
				{
					return supportBundles.ToArray();
				}
			}
		}

		public void Start()
		{
			listener.Start();
			Task.Run(Accept);
		}

		public void Dispose()
		{
			listener.Close();
			Connection[] open;
			lock (sync)
			{
				open = connections.ToArray();
			}
			foreach (Connection connection in open)
			{
				connection.Socket.Abort();
			}
		}

		private async Task Accept()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = await listener.GetContextAsync();
				}
				catch (Exception)
				{
					return;
				}
				Task serving = Task.Run(() => Serve(context));
			}
		}

		private async Task Serve(HttpListenerContext context)
		{
			if (!context.Request.IsWebSocketRequest)
			{
				context.Response.StatusCode = 400;
				context.Response.Close();
				return;
			}
			WebSocket webSocket = (await context.AcceptWebSocketAsync(null)).WebSocket;
			Connection connection = new Connection(webSocket);
			lock (sync)
			{
				connections.Add(connection);
			}
			byte[] buffer = new byte[16384];
			MemoryStream frame = new MemoryStream();
			try
			{
				while (true)
				{
					WebSocketReceiveResult result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
					if (result.MessageType == WebSocketMessageType.Close)
					{
						await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
						break;
					}
					frame.Write(buffer, 0, result.Count);
					if (result.EndOfMessage)
					{
						MessageEnvelope envelope = JsonConvert.DeserializeObject<MessageEnvelope>(Encoding.UTF8.GetString(frame.GetBuffer(), 0, (int)frame.Length));
						frame.SetLength(0);
						MessageEnvelope answer;
						try
						{
							answer = await Answer(connection, envelope);
						}
						catch (Exception ex)
						{
							answer = MessageEnvelope.Error(envelope.ID, ex.Message);
						}
						if (answer != null)
						{
							await connection.Send(answer);
						}
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				Forget(connection);
				webSocket.Dispose();
			}
		}

		/// <summary>
		/// The reply to send back, or null when the message was passed on to another client.
		/// </summary>
		private async Task<MessageEnvelope> Answer(Connection from, MessageEnvelope envelope)
		{
			JObject body = envelope.Body as JObject ?? new JObject();
			if (envelope.Type == HubRequests.Hello)
			{
				return MessageEnvelope.Reply(envelope.ID, Hello(from, body));
			}
			if (from.Mode == null)
			{
				throw new InvalidOperationException("Hello must come first.");
			}
			bool magneto = from.Mode == MagHubConfigMode.Magneto;
			if (!magneto && envelope.Type == nameof(ExceptionBundleMessageData))
			{
				lock (sync)
				{
					supportBundles.Add(body.ToObject<ExceptionBundleMessageData>());
				}
				return MessageEnvelope.Reply(envelope.ID, null);
			}
			if (magneto)
			{
				JToken reply = AnswerMagneto(from, envelope.Type, body);
				if (reply != null)
				{
					return MessageEnvelope.Reply(envelope.ID, reply);
				}
			}
			string address = (string)body[magneto ? "SentinelID" : "MagnetoUniqueID"];
			if (string.IsNullOrEmpty(address))
			{
				throw new InvalidOperationException("Unknown request " + envelope.Type + ".");
			}
			Connection target;
			lock (sync)
			{
				target = connections.Find(c => c.Mode != null && (magneto
					? c.Mode != MagHubConfigMode.Magneto && c.SentinelID.ToString(CultureInfo.InvariantCulture) == address
					: c.Mode == MagHubConfigMode.Magneto && c.ID == address));
			}
			if (target == null)
			{
				throw new InvalidOperationException((magneto ? "Sentinel " : "Magneto ") + address + " is not connected.");
			}
			await target.Send(envelope);
			return null;
		}

		private JObject Hello(Connection from, JObject body)
		{
			if (!Enum.TryParse((string)body["Mode"], out MagHubConfigMode mode) || !Enum.IsDefined(mode))
			{
				throw new InvalidOperationException("Hello without a known Mode.");
			}
			string id = (string)body["ID"];
			if (string.IsNullOrEmpty(id))
			{
				throw new InvalidOperationException("Hello without an ID.");
			}
			JObject reply = new JObject();
			lock (sync)
			{
				if (mode != MagHubConfigMode.Magneto)
				{
					SentinelInfo sentinel = sentinels.Find(s => s.UniqueID == id);
					if (sentinel == null)
					{
						throw new InvalidOperationException("Unknown sentinel " + id + ".");
					}
					if (sentinel.SecurityKey != ((string)body["Key"] ?? string.Empty))
					{
						throw new InvalidOperationException("Wrong security key for sentinel " + id + ".");
					}
					sentinel.IsOnline = true;
					from.SentinelID = sentinel.ID;
					reply["SentinelID"] = sentinel.ID;
					Notify(c => c.Mode == MagHubConfigMode.Magneto, new SentinelOnlineStatusMessage { SentinelID = sentinel.ID, SentinelUniqueID = id, IsOnline = true });
				}
				from.Mode = mode;
				from.ID = id;
			}
			return reply;
		}

		/// <summary>
		/// The reply to a hub request from a magneto, or null when the type names none.
		/// </summary>
		private JToken AnswerMagneto(Connection from, string type, JObject body)
		{
			lock (sync)
			{
				switch (type)
				{
					case HubRequests.GetClusterSentinels:
						return JArray.FromObject(sentinels);
					case HubRequests.CreateSentinel:
					{
						SentinelInfo sentinel = new SentinelInfo
						{
							ID = ++lastSentinelID,
							UniqueID = Guid.NewGuid().ToString("N"),
							Name = (string)body["Name"],
							SecurityKey = Guid.NewGuid().ToString("N"),
							IsOnline = false
						};
						sentinels.Add(sentinel);
						return JObject.FromObject(sentinel);
					}
					case HubRequests.DeleteSentinel:
					{
						string uniqueID = (string)body["SentinelUniqueID"];
						SentinelInfo deleted = sentinels.Find(s => s.UniqueID == uniqueID);
						if (deleted == null)
						{
							throw new InvalidOperationException("Unknown sentinel " + uniqueID + ".");
						}
						sentinels.Remove(deleted);
						Notify(c => c.Mode != null && c.Mode != MagHubConfigMode.Magneto && c.SentinelID == deleted.ID, new SentinelDeletedMessage { SentinelID = deleted.ID });
						return new JObject();
					}
					case HubRequests.GetSentinelInfo:
					{
						long id = (long?)body["SentinelID"] ?? 0;
						SentinelInfo sentinel = sentinels.Find(s => s.ID == id);
						if (sentinel == null)
						{
							throw new InvalidOperationException("Unknown sentinel " + id.ToString(CultureInfo.InvariantCulture) + ".");
						}
						// The stand-in hosts no sessions.
						return new JObject { ["AllSessions"] = 0, ["AssociatedSessions"] = 0, ["Info"] = JObject.FromObject(sentinel) };
					}
					case HubRequests.SendMagicLink:
					{
						string recipient = (string)body["Recipient"];
						if (string.IsNullOrEmpty(recipient))
						{
							throw new InvalidOperationException("No recipient.");
						}
						// Nothing is mailed.
						return new JObject { ["Message"] = "Magic link for " + recipient + " accepted." };
					}
					case HubRequests.GetAutoSentinelConfigLink:
					{
						if (!autoSentinelConfigLinks.TryGetValue(from.ID, out string link))
						{
							throw new InvalidOperationException("No auto sentinel config link is set.");
						}
						return new JObject { ["Link"] = link };
					}
					case HubRequests.SetAutoSentinelConfigLink:
					{
						string link = (string)body["Link"];
						if (string.IsNullOrEmpty(link))
						{
							throw new InvalidOperationException("No link.");
						}
						autoSentinelConfigLinks[from.ID] = link;
						return new JObject { ["Link"] = link };
					}
					case HubRequests.GetEntitledAndRunningSessions:
						return JObject.FromObject(new EntitledAndRunningSessionsResult { EntitledCount = 0, RunningCount = 0 });
					case HubRequests.CreateSession:
					{
						long id = (long?)body["SentinelID"] ?? 0;
						if (!sentinels.Exists(s => s.ID == id))
						{
							throw new InvalidOperationException("Unknown sentinel " + id.ToString(CultureInfo.InvariantCulture) + ".");
						}
						return JObject.FromObject(new SessionRequestResult
						{
							Accepted = false,
							Reason = SessionRefusedReason.SessionLimitReached,
							SessionLimit = 0,
							Message = "The account is entitled to no sessions."
						});
					}
					default:
						return null;
				}
			}
		}

		private void Forget(Connection connection)
		{
			lock (sync)
			{
				connections.Remove(connection);
				if (connection.Mode != null && connection.Mode != MagHubConfigMode.Magneto && !connections.Exists(c => c.Mode != MagHubConfigMode.Magneto && c.SentinelID == connection.SentinelID))
				{
					SentinelInfo sentinel = sentinels.Find(s => s.ID == connection.SentinelID);
					if (sentinel != null)
					{
						sentinel.IsOnline = false;
						Notify(c => c.Mode == MagHubConfigMode.Magneto, new SentinelOnlineStatusMessage { SentinelID = sentinel.ID, SentinelUniqueID = sentinel.UniqueID, IsOnline = false });
					}
				}
			}
		}

		/// <summary>
		/// Sends a hub notice to every connection that which accepts, without waiting.
		/// </summary>
		private void Notify(Predicate<Connection> which, object message)
		{
			MessageEnvelope envelope = new MessageEnvelope { ID = Guid.NewGuid().ToString("N"), Type = message.GetType().Name, Body = JToken.FromObject(message) };
			lock (sync)
			{
				foreach (Connection connection in connections.FindAll(which))
				{
					Task sending = Task.Run(() => connection.Send(envelope));
				}
			}
		}

		private sealed class Connection
		{
			private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

			public Connection(WebSocket socket)
			{
				Socket = socket;
			}

			public WebSocket Socket { get; }

			/// <summary>
			/// Null until Hello.
			/// </summary>
			public MagHubConfigMode? Mode { get; set; }

			public string ID { get; set; }

			public long SentinelID { get; set; }

			public async Task Send(MessageEnvelope envelope)
			{
				byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(envelope));
				await sendLock.WaitAsync();
				try
				{
					await Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
				}
				finally
				{
					sendLock.Release();
				}
			}
		}
	}
}
