// Replaces the maker's MagHubShared library (not available): notices sent by the hub itself.
namespace MagHubShared.Messaging.Messages.HubMessages
{
	/// <summary>
	/// To a sentinel: it was deleted on the hub, so its config link is no longer valid.
	/// </summary>
	public class SentinelDeletedMessage
	{
		public long SentinelID { get; set; }
	}

	/// <summary>
	/// To every magneto: a sentinel connected to the hub or its last connection ended.
	/// </summary>
	public class SentinelOnlineStatusMessage
	{
		public long SentinelID { get; set; }
		public string SentinelUniqueID { get; set; }
		public bool IsOnline { get; set; }
	}
}
