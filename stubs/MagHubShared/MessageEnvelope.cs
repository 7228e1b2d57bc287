// Replaces the wire format of the maker's MagHubShared library (not known): every message between a
// client and the hub is one WebSocket text frame holding a JSON envelope. Typed messages carry the
// name of their class as Type; requests to the hub itself use the names in HubRequests. A reply
// names the request in ReplyTo; a failed request gets Type "Error" with a Message in the body.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace MagHubShared.Messaging
{
	public class MessageEnvelope
	{
		public const string ErrorType = "Error";
		public const string ReplyType = "Reply";

		public string ID { get; set; }
		public string ReplyTo { get; set; }
		public string Type { get; set; }
		public JToken Body { get; set; }

		public static MessageEnvelope Reply(string requestID, JToken body)
		{
			return new MessageEnvelope { ID = Guid.NewGuid().ToString("N"), ReplyTo = requestID, Type = ReplyType, Body = body ?? new JObject() };
		}

		public static MessageEnvelope Error(string requestID, string message)
		{
			return new MessageEnvelope { ID = Guid.NewGuid().ToString("N"), ReplyTo = requestID, Type = ErrorType, Body = new JObject { ["Message"] = message } };
		}

		private static readonly Dictionary<string, Type> messageTypes = typeof(MessageEnvelope).Assembly.GetTypes()
			.Where(t => t.IsClass && t.Namespace != null && t.Namespace.StartsWith("MagHubShared.Messaging.Messages.", StringComparison.Ordinal))
			.ToDictionary(t => t.Name, t => t);

		/// <summary>
		/// The message class named by Type, or null when Type names none.
		/// </summary>
		public Type ResolveMessageType()
		{
			return Type != null && messageTypes.TryGetValue(Type, out Type type) ? type : null;
		}
	}

	/// <summary>
	/// Requests answered by the hub itself.
	/// </summary>
	public static class HubRequests
	{
		/// <summary>
		/// First request on every connection: body Mode, ID, Key (from the config link); a sentinel's
		/// reply carries its SentinelID.
		/// </summary>
		public const string Hello = "Hello";
		public const string GetClusterSentinels = "GetClusterSentinels";
		public const string CreateSentinel = "CreateSentinel";
		public const string DeleteSentinel = "DeleteSentinel";
		public const string GetSentinelInfo = "GetSentinelInfo";
		public const string SendMagicLink = "SendMagicLink";
		public const string GetAutoSentinelConfigLink = "GetAutoSentinelConfigLink";
		public const string SetAutoSentinelConfigLink = "SetAutoSentinelConfigLink";
		public const string GetEntitledAndRunningSessions = "GetEntitledAndRunningSessions";
		/// <summary>
		/// A magneto asks for a session on one of its sentinels; the reply is a SessionRequestResult.
		/// </summary>
		public const string CreateSession = "CreateSession";
	}
}
