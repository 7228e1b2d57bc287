using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using MagHubClient;
using MagHubShared;
using MagHubShared.Data_Transfer_Objects;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using Seldevel.Controller;
using Seldevel.Persistence;
using Seldevel.Settings;
using Seldevel.Settings.Server;

namespace CoreLib
{
	/// <summary>
	/// IPingServer persistence member no other part declares.
	/// </summary>
	public partial class PingServer
	{
		/// <summary>
		/// Size of the legacy single-file session store, or null when there is none.
		/// </summary>
		public long? GetLegacySessionFileSize()
		{
			return PaneProvider.LoadEmulator();
		}
	}
}

namespace CoreLib
{
	/// <summary>
	/// The IPingServer cloud members no other part declares: whether this engine is a magneto or
	/// a sentinel, the links handed to sentinels and agents, sessions on sentinels, the agent
	/// settings, and the messages that reach this engine through the hub (HandleHubMessage).
	/// </summary>
	public partial class PingServer
	{
		/// <summary>
		/// True while a magneto config link is in use (its client exists, connected or not).
		/// </summary>
		public bool IsMagnetoEnabled()
		{
			return SettingStorage.GetServerSettings().CloudServerSettings.IsMagnetoClient && magHubService?.MagnetoClient != null;
		}

		public Task<bool> IsMagnetoEnabledAsync()
		{
			return Task.FromResult(IsMagnetoEnabled());
		}

		/// <summary>
		/// True while a sentinel config link is in use (its client exists, connected or not).
		/// </summary>
		public bool IsSentinelEnabled()
		{
			return SettingStorage.GetServerSettings().CloudServerSettings.IsSentinelClient && magHubService?.SentinelClient != null;
		}

		public Task<bool> IsSentinelEnabledAsync()
		{
			return Task.FromResult(IsSentinelEnabled());
		}

		/// <summary>
		/// The session limit and running sessions of the magneto's account, as the hub counts them;
		/// null without a magneto client.
		/// </summary>
		public async Task<EntitledAndRunningSessionsResult> GetEntitledAndRunningSessionCountForMagnetosAccount()
		{
			MagnetoClient client = magHubService?.MagnetoClient;
			if (client == null)
			{
				return null;
			}
			return await client.GetEntitledAndRunningSessions();
		}

		/// <summary>
		/// Asks the hub for a session on the sentinel. A refused session raises SessionRefusedEvent
		/// and gives null; an accepted one gets a magneto collector that shows it, whose ID is
		/// returned (with waitForFirstTrace once its first trace came in or it was closed).
		/// </summary>
		public async Task<string> CreateNewTraceOnSentinel(string targetDescription, string configID, TimeSpan traceInterval, long sentinelID, bool waitForFirstTrace)
		{
			if (magHubService == null)
			{
				throw new Exception(EditorOptions.RegisterCommand(161005));
			}

			MagnetoClient client = magHubService.MagnetoClient;
			if (client == null)
			{
				throw new Exception(EditorOptions.RegisterCommand(161064));
			}

			SentinelInfo sentinel = (await client.GetClusterSentinels()).FirstOrDefault(info => info.ID == sentinelID);
			if (sentinel == null)
			{
				throw new ArgumentException("The hub has no sentinel " + sentinelID + ".", nameof(sentinelID));
			}

			SessionRequestResult result = await client.CreateSession(sentinelID, targetDescription, configID, traceInterval);
			if (!result.Accepted)
			{
				bdr?.Invoke(new SessionRefusedArgs { SentinelID = sentinelID, Reason = result.Reason, SessionLimit = result.SessionLimit, Message = result.Message });
				return null;
			}

			// The sentinel traces; the magneto's collector is not started, it is fed by the hub.
			QueueStream target = QueueStream.SaveFunction(targetDescription);
			Collector collector = JoinOutline(targetDescription, target.IPAddress ?? IPAddress.None, target.Hostname, string.IsNullOrEmpty(configID) ? null : configID,
				traceInterval, null, result.HubSessionID, CollectorMode.Magneto, client.MagnetoUniqueID, sentinel.UniqueID, sentinelID, false);
			if (waitForFirstTrace)
			{
				TaskCompletionSource<bool> firstTrace = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
				QueueToken traced = args => firstTrace.TrySetResult(true);
				Action<ICollectorStatusEventArgs, Collector> closed = (args, queue) =>
				{
					if (args.NewStatus == CollectorStatus.Closed)
					{
						firstTrace.TrySetResult(false);
					}
				};
				collector.SearchProcess += traced;
				collector.SelectEmulator += closed;
				try
				{
					await firstTrace.Task;
				}
				finally
				{
					collector.SearchProcess -= traced;
					collector.SelectEmulator -= closed;
				}
			}
			return collector.CollectorID;
		}

		/// <summary>
		/// The stored magneto sessions of this magneto that no open collector shows.
		/// </summary>
		public Task<ISessionSnapshot[]> GetUnloadedMagnetoSessions()
		{
			string magnetoID = magHubService?.MagnetoClient?.MagnetoUniqueID;
			if (magnetoID == null)
			{
				return Task.FromResult(new ISessionSnapshot[0]);
			}
			ISessionSnapshot[] unloaded = GetAllStoredSessions().OfType<ContextScope>()
				.Where(session => session.CollectorMode == CollectorMode.Magneto && session.MagnetoID == magnetoID
					&& !Collectors.Values.Any(new AddinCollection { snapshot = session }.RegisterCommand))
				.ToArray<ISessionSnapshot>();
			return Task.FromResult(unloaded);
		}

		/// <summary>
		/// The config link the sentinel connects with, made from the hub's current record of it.
		/// </summary>
		public async Task<string> GetSentinelConfigLink(string sentinelUniqueId)
		{
			if (magHubService == null)
			{
				throw new Exception(EditorOptions.RegisterCommand(161005));
			}

			if (magHubService.MagnetoClient == null)
			{
				throw new Exception(EditorOptions.RegisterCommand(161064));
			}

			SentinelInfo sentinel = (await magHubService.MagnetoClient.GetClusterSentinels()).FirstOrDefault(info => info.UniqueID == sentinelUniqueId);
			if (sentinel == null)
			{
				throw new ArgumentException("The hub has no sentinel " + sentinelUniqueId + ".", nameof(sentinelUniqueId));
			}
			return magHubService.MagnetoClient.GetSentinelConfigLink(sentinel);
		}

		/// <summary>
		/// A new agent link: a new config link ID on the magneto's hub, stored there as the auto
		/// sentinel config link in place of the old one. Its last segment is the code an agent
		/// takes (GetAutoSentinelConfigCode, UpdateAgentFromConfig).
		/// </summary>
		public async Task<string> GetNewAgentConfigLink()
		{
			if (magHubService == null)
			{
				throw new Exception(EditorOptions.RegisterCommand(161005));
			}

			if (magHubService.MagnetoClient == null)
			{
				throw new Exception(EditorOptions.RegisterCommand(161064));
			}

			UriBuilder link = new UriBuilder(magHubService.MagnetoClient.ConfigUrl.HubUri);
			link.Scheme = link.Scheme == "wss" ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
			link.Path = Guid.NewGuid().ToString("N");
			return await SetAutoSentinelConfigLink(link.Uri.ToString());
		}

		/// <summary>
		/// Has the hub send the auto sentinel config link to the address; the hub's answer (or why
		/// it failed) is returned.
		/// </summary>
		public async Task<string> SendSentinelAutoConfigLink(string destinationEmail)
		{
			string link = await GetAutoSentinelConfigLink();
			var (success, message) = await magHubService.MagnetoClient.SendMagicLink(destinationEmail, link);
			return message;
		}

		/// <summary>
		/// This machine as an agent: its machine ID and the agent name and config link ID it was
		/// set up with (empty when none).
		/// </summary>
		public CloudConnectAgentConfig GetAgentConfigSettings()
		{
			CloudServerSettings cloudSettings = SettingStorage.GetServerSettings().CloudServerSettings;
			return new CloudConnectAgentConfig
			{
				MachineID = memoryOptions.QuoteForm,
				AgentName = cloudSettings.AgentName,
				ConfigLinkID = cloudSettings.AgentLinkID
			};
		}

		/// <summary>
		/// Drops both config links, the agent setup and the saved sentinel list, closes the hub
		/// clients and announces it.
		/// </summary>
		public void ClearCloudConnectConfig()
		{
			string message = SettingStorage.ClearMaghubClientSettings();
			ServerSettings serverSettings = SettingStorage.GetServerSettings();
			CloudServerSettings cloudSettings = serverSettings.CloudServerSettings;
			bool wasAgent = !string.IsNullOrEmpty(cloudSettings.AgentLinkID);
			if (wasAgent)
			{
				cloudSettings.AgentName = string.Empty;
				cloudSettings.AgentLinkID = string.Empty;
				SettingStorage.SaveServerSettings(serverSettings);
			}

			MagHubClientSettings clientSettings = SettingStorage.GetMagHubClientSettings();
			lock (clientSettings)
			{
				clientSettings.SentinelInfos.Clear();
				SettingStorage.SaveMagHubClientSettings(clientSettings);
			}

			magHubService.UpdateMagHubClients(false);
			bds?.Invoke(new CloudConnectConfigChangedArgs { MagnetoEnabled = false, SentinelEnabled = false });
			if (wasAgent)
			{
				bdp?.Invoke(new AgentEnablementChangedArgs { Enabled = false });
			}
			RaiseCloudConnectMessage(message);
		}

		/// <summary>
		/// Keeps the discovery runs this magneto asked the sentinel for going. Like
		/// StopLndOnSentinel it only queues the message.
		/// </summary>
		public async Task KeepSentinelLndAlive(long sentinelID)
		{
			MagnetoClient client = magHubService?.MagnetoClient;
			if (client == null)
			{
				throw new Exception(EditorOptions.RegisterCommand(160940));
			}

			await DataflowBlock.SendAsync<object>(client.MagnetoMessageOutboxQueue, new LndKeepAliveMessage { SentinelID = sentinelID, MagnetoUniqueID = client.MagnetoUniqueID });
		}

		/// <summary>
		/// Asks the sentinel to send the hub a support bundle; true when the message was queued.
		/// </summary>
		public bool SendSentinelSupportTicketMessage(long sentinelID)
		{
			MagnetoClient client = magHubService?.MagnetoClient;
			if (client == null)
			{
				return false;
			}
			return client.PostOutboundMessage(new SupportTicketRequestMessage { SentinelID = sentinelID, MagnetoUniqueID = client.MagnetoUniqueID });
		}

		/// <summary>
		/// A message from the hub no request waited for. As a sentinel this engine runs discovery
		/// for magnetos (menuHelpers, keyed by magneto and request) and sends support bundles; as a
		/// magneto it passes on the devices its sentinels found. A failure goes to
		/// CloudConnectExceptionEvent, never back into the client's receive loop.
		/// </summary>
		private void HandleHubMessage(ClientBase client, object message)
		{
			try
			{
				SentinelClient sentinelClient = client as SentinelClient;
				if (sentinelClient != null)
				{
					if (message is LndRequestMessage request)
					{
						StartLndForMagneto(sentinelClient, request);
					}
					else if (message is LndStopMessage stop)
					{
						EndLndForMagneto(stop.MagnetoUniqueID + "/" + stop.RequestGuid);
					}
					else if (message is LndKeepAliveMessage keepAlive)
					{
						lock (menuHelpers)
						{
							foreach (KeyValuePair<string, MenuHelper> run in menuHelpers.Where(pair => pair.Key.StartsWith(keepAlive.MagnetoUniqueID + "/", StringComparison.Ordinal)))
							{
								run.Value.ShowIcon();
							}
						}
					}
					else if (message is SupportTicketRequestMessage)
					{
						sentinelClient.PostOutboundMessage(PaneLoader.RegisterCommand(CreateSupportTicketExceptionBundle(null)));
					}
					else if (message is SentinelDeletedMessage)
					{
						// Deleted on the hub: its link is void, so this engine stops being a sentinel.
						ClearCloudConnectConfig();
						CloudConnectDeactivated?.Invoke(new CloudConnectDeactivatedArgs());
					}
				}
				else if (message is SentinelOnlineStatusMessage status)
				{
					MagnetoSentinelOnlineStatusChanged?.Invoke(new MagnetoSentinelOnlineStatusChangedArgs { SentinelUniqueID = status.SentinelUniqueID, IsOnline = status.IsOnline });
					foreach (Collector session in status.IsOnline ? Enumerable.Empty<Collector>() : Collectors.Values.Where(c => c.ReplaceNode && c.HubSentinelID == status.SentinelID))
					{
						SentinelOfflineNotification?.Invoke(new SentinelOfflineNotificationArgs { SentinelID = status.SentinelID, SessionID = session.CloneStream, IsConfigured = true });
					}
				}
				else if (message is LndDataMessage data && data.LndDevices != null)
				{
					foreach (LndDeviceData device in data.LndDevices)
					{
						SentinelLndDeviceDataReceived?.Invoke(new SentinelLndDeviceDataArgs
						{
							SentinelID = data.SentinelID,
							IP = device.IP,
							Hostname = device.Hostname,
							MacAddress = device.MacAddress,
							MacVendorInfo = device.MacVendorInfo,
							ResponseLatency = device.ResponseLatency,
							Descriptions = device.Descriptions,
							DiscoveryProtocols = device.DiscoveryProtocols
						});
					}
				}
			}
			catch (Exception ex)
			{
				ExtractDomain(ex);
			}
		}

		/// <summary>
		/// Starts the requested discovery run (a repeated request is taken once) and tells the
		/// magneto it was accepted. Without a device scanner nothing is accepted.
		/// </summary>
		private void StartLndForMagneto(SentinelClient client, LndRequestMessage request)
		{
			string key = request.MagnetoUniqueID + "/" + request.RequestGuid;
			if (bed == null)
			{
				return;
			}
			lock (menuHelpers)
			{
				if (!menuHelpers.ContainsKey(key))
				{
					MenuHelper run = new MenuHelper(request, client, bed());
					run.RegisterCommand += () => EndLndForMagneto(key);
					menuHelpers[key] = run;
				}
			}
			client.PostOutboundMessage(new LndRequestAcceptedMessage { MagnetoUniqueID = request.MagnetoUniqueID, RequestGuid = request.RequestGuid });
		}

		/// <summary>
		/// Ends a discovery run: stopped by its magneto, or not kept alive.
		/// </summary>
		private void EndLndForMagneto(string key)
		{
			MenuHelper run;
			lock (menuHelpers)
			{
				if (!menuHelpers.TryGetValue(key, out run))
				{
					return;
				}
				menuHelpers.Remove(key);
			}
			run.Dispose();
		}
	}
}
