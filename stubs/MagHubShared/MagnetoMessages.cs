// Replaces the maker's MagHubShared library (not available): messages to and from a magneto client
// (the engine that owns sentinels). Only the members the engine uses, plus the address the hub
// routes by.
namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
	/// <summary>
	/// New settings for the receiving client. No member is named by the engine.
	/// </summary>
	public class SetSettingsMessage
	{
	}

	/// <summary>
	/// Tells the receiving client to pause. No member is named by the engine.
	/// </summary>
	public class PauseMessage
	{
	}

	/// <summary>
	/// Sentinel to magneto: a discovery request was taken. The hub routes it by MagnetoUniqueID.
	/// </summary>
	public class LndRequestAcceptedMessage
	{
		public string MagnetoUniqueID { get; set; }
		public string RequestGuid { get; set; }
	}

	/// <summary>
	/// Magneto to sentinel: stop a discovery run. The hub routes it by SentinelID.
	/// </summary>
	public class LndStopMessage
	{
		public long SentinelID { get; set; }
		public string MagnetoUniqueID { get; set; }
		public string RequestGuid { get; set; }
	}

	/// <summary>
	/// Magneto to sentinel: the magneto still shows the discovery runs it asked for, so they go on.
	/// The hub routes it by SentinelID.
	/// </summary>
	public class LndKeepAliveMessage
	{
		public long SentinelID { get; set; }
		public string MagnetoUniqueID { get; set; }
	}

	/// <summary>
	/// Magneto to sentinel: send the hub a support bundle of this sentinel. The hub routes it by
	/// SentinelID.
	/// </summary>
	public class SupportTicketRequestMessage
	{
		public long SentinelID { get; set; }
		public string MagnetoUniqueID { get; set; }
	}
}
