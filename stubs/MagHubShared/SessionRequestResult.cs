// Replaces the maker's MagHubShared library (not available): the hub's answer to a magneto asking
// for a session on a sentinel.
using MagHubShared.Messaging.Messages.SentinelMessages;

namespace MagHubShared.Data_Transfer_Objects
{
	public class SessionRequestResult
	{
		public bool Accepted { get; set; }
		/// <summary>
		/// The hub's ID of the new session; 0 when refused.
		/// </summary>
		public long HubSessionID { get; set; }
		public SessionRefusedReason Reason { get; set; }
		/// <summary>
		/// The account's session limit, sent with a refusal.
		/// </summary>
		public int SessionLimit { get; set; }
		public string Message { get; set; }
	}
}
