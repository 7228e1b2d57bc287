// Replaces the maker's MagHubShared library (not available): a companion config link, telling a
// client which role it plays and which hub it talks to. The maker's link format is not known; this
// one reads a link <scheme>:...?<query> whose query holds
//   mode = Magneto | Sentinel | HubSentinel   (the role)
//   hub  = ws/wss/http/https URL of the hub    (escaped)
//   id   = the client's unique ID on the hub
//   key  = the client's security key (may be absent)
// e.g. x://config?mode=Sentinel&hub=ws%3A%2F%2F127.0.0.1%3A8765%2F&id=abc&key=xyz. The scheme and
// host are left to the caller.
using System;
using System.Collections.Generic;

namespace MagHubShared
{
	public enum MagHubConfigMode
	{
		Magneto,
		Sentinel,
		HubSentinel
	}

	public sealed class MagHubConfigUrl : IEquatable<MagHubConfigUrl>
	{
		private MagHubConfigUrl()
		{
		}

		public MagHubConfigMode Mode { get; private set; }

		/// <summary>
		/// The hub's WebSocket address (http/https given in the link become ws/wss).
		/// </summary>
		public Uri HubUri { get; private set; }

		public string ID { get; private set; }

		public string Key { get; private set; }

		/// <summary>
		/// The link's text before its query (scheme, host and path), as given.
		/// </summary>
		public string Prefix { get; private set; }

		public static bool TryParse(string text, out MagHubConfigUrl url)
		{
			url = null;
			// System.Uri does not split the query of an unregistered scheme, so the text is cut by hand.
			int start = text == null ? -1 : text.IndexOf('?');
			if (start <= 0 || text.IndexOf(':') <= 0 || text.IndexOf(':') > start)
			{
				return false;
			}
			int end = text.IndexOf('#', start);
			Dictionary<string, string> query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (string pair in text.Substring(start + 1, (end < 0 ? text.Length : end) - start - 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = pair.IndexOf('=');
				string name = Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
				query[name] = eq < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(eq + 1));
			}
			if (!query.TryGetValue("mode", out string modeText) || !Enum.TryParse(modeText, true, out MagHubConfigMode mode) || !Enum.IsDefined(mode))
			{
				return false;
			}
			if (!query.TryGetValue("hub", out string hubText) || !Uri.TryCreate(hubText, UriKind.Absolute, out Uri hub))
			{
				return false;
			}
			UriBuilder builder = new UriBuilder(hub);
			switch (hub.Scheme)
			{
				case "ws":
				case "wss":
					break;
				case "http":
					builder.Scheme = "ws";
					break;
				case "https":
					builder.Scheme = "wss";
					break;
				default:
					return false;
			}
			if (!query.TryGetValue("id", out string id) || id.Length == 0)
			{
				return false;
			}
			query.TryGetValue("key", out string key);
			url = new MagHubConfigUrl { Mode = mode, HubUri = builder.Uri, ID = id, Key = key ?? string.Empty, Prefix = text.Substring(0, start) };
			return true;
		}

		/// <summary>
		/// A link to the same hub, under the same prefix, for another client.
		/// </summary>
		public MagHubConfigUrl ForClient(MagHubConfigMode mode, string id, string key)
		{
			return new MagHubConfigUrl { Mode = mode, HubUri = HubUri, ID = id, Key = key ?? string.Empty, Prefix = Prefix };
		}

		/// <summary>
		/// The link's text; TryParse reads it back.
		/// </summary>
		public override string ToString()
		{
			string query = "mode=" + Mode + "&hub=" + Uri.EscapeDataString(HubUri.ToString()) + "&id=" + Uri.EscapeDataString(ID);
			return Prefix + "?" + (Key.Length == 0 ? query : query + "&key=" + Uri.EscapeDataString(Key));
		}

		public bool Equals(MagHubConfigUrl other)
		{
			return !ReferenceEquals(other, null) && Mode == other.Mode && HubUri == other.HubUri && ID == other.ID && Key == other.Key;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as MagHubConfigUrl);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(Mode, HubUri, ID, Key);
		}

		public static bool operator ==(MagHubConfigUrl a, MagHubConfigUrl b)
		{
			return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(MagHubConfigUrl a, MagHubConfigUrl b)
		{
			return !(a == b);
		}
	}
}
