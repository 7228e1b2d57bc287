// Replaces the maker's MagHubClient library (not available): the client of an engine that runs as a
// sentinel. The hub tells it its numeric SentinelID in the reply to Hello; its outbound messages
// (discovery results) go through the outbox.
using MagHubShared;
using Newtonsoft.Json.Linq;

namespace MagHubClient
{
	public class SentinelClient : ClientBase
	{
		public SentinelClient(MagHubConfigUrl configUrl)
			: base(configUrl)
		{
		}

		public string SentinelUniqueID
		{
			get { return ConfigUrl.ID; }
		}

		/// <summary>
		/// The hub's ID of this sentinel; 0 until the first connection.
		/// </summary>
		public long SentinelID { get; private set; }

		protected override void OnHello(JToken reply)
		{
			SentinelID = (long)reply["SentinelID"];
		}
	}
}
