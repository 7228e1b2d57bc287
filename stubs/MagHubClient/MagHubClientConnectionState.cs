// Replaces the maker's MagHubClient library (not available): the connection state of a hub client.
namespace MagHubClient
{
	public enum MagHubClientConnectionState
	{
		/// <summary>
		/// No client, or the client was disposed.
		/// </summary>
		Disabled,
		Disconnected,
		Connecting,
		/// <summary>
		/// The WebSocket is open and the hub took the client's Hello.
		/// </summary>
		Connected
	}

	public static class MagHubClientConnectionStateExt
	{
		public static bool IsConnected(this MagHubClientConnectionState state)
		{
			return state == MagHubClientConnectionState.Connected;
		}
	}
}
