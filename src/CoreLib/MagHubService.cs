using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MagHubClient;
using MagHubShared;
using MagHubShared.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seldevel.Controller;
using Seldevel.Settings;
using Seldevel.Settings.Server;

namespace CoreLib
{
	/// <summary>
	/// Holds the engine's cloud-hub clients: a MagnetoClient while the server settings carry a
	/// magneto config link, a SentinelClient while they carry a sentinel link. The links themselves
	/// are stored by SettingStorage; UpdateMagHubClients follows them. Requests made before any link
	/// exists (enabling from a licence, fetching an agent's link) go to the hub at HubUrl as single
	/// request/reply exchanges.
	/// </summary>
	public class MagHubService : IDisposable
	{
		private readonly object sync = new object();
		private readonly Func<SettingStorage> settingStorage;
		private MagHubConfigUrl magnetoUrl;
		private MagHubConfigUrl sentinelUrl;

		public MagHubService(Func<SettingStorage> settingStorage, string hubUrl)
		{
			this.settingStorage = settingStorage;
			HubUrl = hubUrl;
		}

		/// <summary>
		/// The hub's address (ws, wss, http or https) for requests made without a config link.
		/// </summary>
		public string HubUrl { get; set; }

		public MagnetoClient MagnetoClient { get; private set; }

		public SentinelClient SentinelClient { get; private set; }

		/// <summary>
		/// The magneto client was created, replaced or dropped.
		/// </summary>
		public event Action MagnetoClientChanged;

		public event Action<MagHubClientConnectionState> MagnetoConnectionStateChanged;

		public event Action<MagHubClientConnectionState> SentinelConnectionStateChanged;

		/// <summary>
		/// A message from the hub that no request waited for, with the client it came from.
		/// </summary>
		public event Action<ClientBase, object> MessageReceived;

		/// <summary>
		/// Brings the clients in line with the links in the server settings: a client whose link is
		/// gone is disposed, a new or changed link gets a new client. With restart set, clients whose
		/// link is unchanged are rebuilt too. Every client left is started.
		/// </summary>
		public void UpdateMagHubClients(bool restart)
		{
			CloudServerSettings cloud = settingStorage().GetServerSettings().CloudServerSettings;
			MagHubConfigUrl newMagneto = ParseLink(cloud.IsMagnetoClient, cloud.MagnetoConfigProtocolUrl, MagHubConfigMode.Magneto);
			MagHubConfigUrl newSentinel = ParseLink(cloud.IsSentinelClient, cloud.SentinelConfigProtocolUrl, MagHubConfigMode.Sentinel);
			bool magnetoChanged = false;
			lock (sync)
			{
				if (restart || newMagneto != magnetoUrl)
				{
					magnetoChanged = MagnetoClient != null || newMagneto != null;
					MagnetoClient?.Dispose();
					MagnetoClient = null;
					magnetoUrl = newMagneto;
					if (newMagneto != null)
					{
						MagnetoClient = new MagnetoClient(newMagneto);
						MagnetoClient.ConnectionStateChanged += state => MagnetoConnectionStateChanged?.Invoke(state);
						MagnetoClient client = MagnetoClient;
						MagnetoClient.MessageReceived += message => MessageReceived?.Invoke(client, message);
					}
				}
				if (restart || newSentinel != sentinelUrl)
				{
					SentinelClient?.Dispose();
					SentinelClient = null;
					sentinelUrl = newSentinel;
					if (newSentinel != null)
					{
						SentinelClient = new SentinelClient(newSentinel);
						SentinelClient.ConnectionStateChanged += state => SentinelConnectionStateChanged?.Invoke(state);
						SentinelClient client = SentinelClient;
						SentinelClient.MessageReceived += message => MessageReceived?.Invoke(client, message);
					}
				}
				MagnetoClient?.StartConnectionMaintainer();
				SentinelClient?.StartConnectionMaintainer();
			}
			if (magnetoChanged)
			{
				MagnetoClientChanged?.Invoke();
			}
		}

		/// <summary>
		/// Asks the hub to enable this machine as a magneto under the licence. The hub answers with
		/// the magneto's config link, which is stored and put to use; false when the hub refuses,
		/// cannot be reached or the link cannot be used.
		/// </summary>
		public async Task<bool> EnableMagnetoFromLicense(string licenseKey, string account, string machineID)
		{
			JToken reply = await HubRequest("EnableMagnetoFromLicense", new JObject { ["LicenseKey"] = licenseKey, ["Account"] = account, ["MachineID"] = machineID });
			string link = (string)reply?["ConfigUrl"];
			if (string.IsNullOrEmpty(link) || !MagHubConfigUrl.TryParse(link, out MagHubConfigUrl url) || url.Mode != MagHubConfigMode.Magneto)
			{
				return false;
			}
			if (!settingStorage().UseMagHubConfigUrl(link))
			{
				return false;
			}
			UpdateMagHubClients(false);
			return true;
		}

		/// <summary>
		/// The sentinel config link the hub holds for an agent's config link ID; null when the hub
		/// has none or cannot be reached.
		/// </summary>
		public async Task<string> GetAutoSentinelLinkFromConfig(CloudConnectAgentConfig agentConfig)
		{
			JToken reply = await HubRequest("GetAutoSentinelLinkFromConfig", new JObject { ["ConfigLinkID"] = agentConfig.ConfigLinkID, ["AgentName"] = agentConfig.AgentName, ["MachineID"] = agentConfig.MachineID });
			return (string)reply?["Link"];
		}

		/// <summary>
		/// A magneto collector shows a session that runs on a sentinel: the magneto client is started
		/// for it.
		/// </summary>
		public void SetupCollectorAsMagneto(Collector collector)
		{
			if (MagnetoClient == null)
			{
				throw new InvalidOperationException("No magneto config link is in use.");
			}
			MagnetoClient.StartConnectionMaintainer();
		}

		/// <summary>
		/// A sentinel collector runs a session for a magneto: the sentinel client is started for it.
		/// </summary>
		public void SetupCollectorAsSentinel(Collector collector)
		{
			if (SentinelClient == null)
			{
				throw new InvalidOperationException("No sentinel config link is in use.");
			}
			SentinelClient.StartConnectionMaintainer();
		}

		public void Dispose()
		{
			lock (sync)
			{
				MagnetoClient?.Dispose();
				SentinelClient?.Dispose();
				MagnetoClient = null;
				SentinelClient = null;
				magnetoUrl = null;
				sentinelUrl = null;
			}
		}

		/// <summary>
		/// A sentinel link may name the Sentinel or the HubSentinel role.
		/// </summary>
		private static MagHubConfigUrl ParseLink(bool enabled, string link, MagHubConfigMode mode)
		{
			if (!enabled || !MagHubConfigUrl.TryParse(link, out MagHubConfigUrl url))
			{
				return null;
			}
			bool sentinel = url.Mode == MagHubConfigMode.Sentinel || url.Mode == MagHubConfigMode.HubSentinel;
			return (mode == MagHubConfigMode.Magneto ? url.Mode == MagHubConfigMode.Magneto : sentinel) ? url : null;
		}

		/// <summary>
		/// One request to the hub at HubUrl on its own connection; the reply's body, or null when the
		/// hub refuses or cannot be reached within 30 seconds.
		/// </summary>
		private async Task<JToken> HubRequest(string type, JObject body)
		{
			if (!Uri.TryCreate(HubUrl, UriKind.Absolute, out Uri uri))
			{
				return null;
			}
			UriBuilder builder = new UriBuilder(uri);
			builder.Scheme = uri.Scheme == "https" || uri.Scheme == "wss" ? "wss" : "ws";
			MessageEnvelope request = new MessageEnvelope { ID = Guid.NewGuid().ToString("N"), Type = type, Body = body };
			using (ClientWebSocket socket = new ClientWebSocket())
			using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
			{
				try
				{
					await socket.ConnectAsync(builder.Uri, timeout.Token);
					await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request))), WebSocketMessageType.Text, true, timeout.Token);
					byte[] buffer = new byte[16384];
					MemoryStream frame = new MemoryStream();
					while (true)
					{
						WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token);
						if (result.MessageType == WebSocketMessageType.Close)
						{
							return null;
						}
						frame.Write(buffer, 0, result.Count);
						if (!result.EndOfMessage)
						{
							continue;
						}
						MessageEnvelope reply = JsonConvert.DeserializeObject<MessageEnvelope>(Encoding.UTF8.GetString(frame.GetBuffer(), 0, (int)frame.Length));
						frame.SetLength(0);
						if (reply != null && reply.ReplyTo == request.ID)
						{
							return reply.Type == MessageEnvelope.ErrorType ? null : reply.Body;
						}
					}
				}
				catch (Exception)
				{
					return null;
				}
			}
		}
	}
}
