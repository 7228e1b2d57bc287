// Replaces the maker's MagHubClient library (not available): the client of an engine that owns
// sentinels (a magneto). Sentinel management goes to the hub as requests; messages for sentinels
// (discovery requests and stops) go through the outbox or SendMessageWithExpectedResponse.
using System;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using MagHubShared;
using MagHubShared.Data_Transfer_Objects;
using MagHubShared.Messaging;
using Newtonsoft.Json.Linq;

namespace MagHubClient
{
	public class MagnetoClient : ClientBase
	{
		public MagnetoClient(MagHubConfigUrl configUrl)
			: base(configUrl)
		{
		}

		public string MagnetoUniqueID
		{
			get { return ConfigUrl.ID; }
		}

		public BufferBlock<object> MagnetoMessageOutboxQueue
		{
			get { return Outbox; }
		}

		public async Task<SentinelInfo[]> GetClusterSentinels()
		{
			return (await Request(HubRequests.GetClusterSentinels, null)).ToObject<SentinelInfo[]>();
		}

		public async Task<SentinelInfo> CreateSentinel(string name)
		{
			return (await Request(HubRequests.CreateSentinel, new { Name = name })).ToObject<SentinelInfo>();
		}

		public async Task DeleteSentinel(string sentinelUniqueID)
		{
			await Request(HubRequests.DeleteSentinel, new { SentinelUniqueID = sentinelUniqueID });
		}

		/// <summary>
		/// The sentinel with its count of all sessions and of the sessions associated with it.
		/// </summary>
		public async Task<(int AllSessions, int AssociatedSessions, SentinelInfo Info)> GetSentinelInfo(long sentinelID)
		{
			JToken reply = await Request(HubRequests.GetSentinelInfo, new { SentinelID = sentinelID });
			return ((int)reply["AllSessions"], (int)reply["AssociatedSessions"], reply["Info"].ToObject<SentinelInfo>());
		}

		/// <summary>
		/// (true, the hub's message) or (false, why it failed).
		/// </summary>
		public Task<(bool, string)> SendMagicLink(string recipient, string target)
		{
			return Answer(HubRequests.SendMagicLink, new { Recipient = recipient, Target = target }, "Message");
		}

		/// <summary>
		/// (true, the link) or (false, why it failed).
		/// </summary>
		public Task<(bool, string)> GetAutoSentinelConfigLink()
		{
			return Answer(HubRequests.GetAutoSentinelConfigLink, null, "Link");
		}

		/// <summary>
		/// (true, the link now stored) or (false, why it failed).
		/// </summary>
		public Task<(bool, string)> SetAutoSentinelConfigLink(string link)
		{
			return Answer(HubRequests.SetAutoSentinelConfigLink, new { Link = link }, "Link");
		}

		/// <summary>
		/// The account's session limit and the number of its sessions running.
		/// </summary>
		public async Task<EntitledAndRunningSessionsResult> GetEntitledAndRunningSessions()
		{
			return (await Request(HubRequests.GetEntitledAndRunningSessions, null)).ToObject<EntitledAndRunningSessionsResult>();
		}

		/// <summary>
		/// Asks the hub for a session tracing target on the sentinel; the hub accepts it (with the
		/// session's hub ID) or refuses it (with the reason).
		/// </summary>
		public async Task<SessionRequestResult> CreateSession(long sentinelID, string targetDescription, string configID, TimeSpan traceInterval)
		{
			return (await Request(HubRequests.CreateSession, new { SentinelID = sentinelID, TargetDescription = targetDescription, ConfigID = configID, TraceIntervalMs = (long)traceInterval.TotalMilliseconds })).ToObject<SessionRequestResult>();
		}

		/// <summary>
		/// The config link the sentinel connects with: this client's hub and link prefix, the
		/// sentinel's ID and key.
		/// </summary>
		public string GetSentinelConfigLink(SentinelInfo sentinel)
		{
			return ConfigUrl.ForClient(MagHubConfigMode.Sentinel, sentinel.UniqueID, sentinel.SecurityKey).ToString();
		}

		private async Task<(bool, string)> Answer(string type, object body, string field)
		{
			try
			{
				return (true, (string)(await Request(type, body))[field]);
			}
			catch (Exception ex)
			{
				return (false, ex.Message);
			}
		}
	}
}
