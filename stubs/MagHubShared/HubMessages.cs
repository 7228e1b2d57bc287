// Replaces the maker's MagHubShared library (not available): notices sent by the hub itself.
namespace MagHubShared.Messaging.Messages.HubMessages
{
	/// <summary>
	/// A sentinel was deleted on the hub. No member is named by the engine.
	/// </summary>
	public class SentinelDeletedMessage
	{
	}
}
