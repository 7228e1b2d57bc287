// Replaces the maker's MagHubShared library (not available): messages a sentinel exchanges through
// the hub (local network discovery, refused sessions) and the payloads of its uploads. Only the
// members the engine uses; each is plain data, serialized as JSON (see MessageEnvelope).
namespace MagHubShared.Messaging.Messages.SentinelMessages
{
	/// <summary>
	/// Why the hub refused a sentinel session.
	/// </summary>
	public enum SessionRefusedReason
	{
		/// <summary>
		/// The account runs as many sessions as it is entitled to.
		/// </summary>
		SessionLimitReached
	}

	/// <summary>
	/// Magneto to sentinel: start a discovery run. The hub routes it by SentinelID.
	/// </summary>
	public class LndRequestMessage
	{
		public long SentinelID { get; set; }
		public string MagnetoUniqueID { get; set; }
		public string RequestGuid { get; set; }
		public bool UseProtocolArp { get; set; }
		public bool UseProtocolSsdp { get; set; }
		public bool UseProtocolSubnetPing { get; set; }
		public bool UseProtocolZeroconf { get; set; }
	}

	/// <summary>
	/// Sentinel to magneto: devices found by a discovery run. The hub routes it by MagnetoUniqueID.
	/// </summary>
	public class LndDataMessage
	{
		public long SentinelID { get; set; }
		public string MagnetoUniqueID { get; set; }
		public string RequestGuid { get; set; }
		public LndDeviceData[] LndDevices { get; set; }
	}

	public class LndDeviceData
	{
		public string IP { get; set; }
		public string Hostname { get; set; }
		public string MacAddress { get; set; }
		public string MacVendorInfo { get; set; }
		public float ResponseLatency { get; set; }
		public string[] Descriptions { get; set; }
		public string[] DiscoveryProtocols { get; set; }
	}

	/// <summary>
	/// A batch of session data for the hub. No member is named by the engine.
	/// </summary>
	public class BatchUpdateMessage
	{
	}

	public class HostMessageData
	{
		public long ObjectID { get; set; }
		public int HostID { get; set; }
		public string IPAddress { get; set; }
		public string Hostname { get; set; }
		public string Alias { get; set; }
	}

	/// <summary>
	/// The exception bundle travels as its JSON text, so this library needs none of the engine's types.
	/// </summary>
	public class ExceptionBundleMessageData
	{
		public long ObjectID { get; set; }
		public string ExceptionBundleJson { get; set; }
	}

	public class RouteMessageData
	{
		public long ObjectID { get; set; }
		public int[] HostIDs { get; set; }
	}

	public class SampleSetMessageData
	{
		public long ObjectID { get; set; }
		public long SampleSetDateTime { get; set; }
		public bool IsStartTrace { get; set; }
		/// <summary>
		/// Raw float latencies, four bytes each.
		/// </summary>
		public byte[] Latencies { get; set; }
		public long RouteID { get; set; }
		/// <summary>
		/// Milliseconds.
		/// </summary>
		public uint TraceInterval { get; set; }
	}

	public class CommentMessageData
	{
		public long ObjectID { get; set; }
		public long CommentID { get; set; }
		public string CommentValue { get; set; }
		public long DateTime { get; set; }
	}
}
