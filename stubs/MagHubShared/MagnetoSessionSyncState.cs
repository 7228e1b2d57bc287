// Replaces the maker's MagHubShared library (not available): the hub-side sync state of one magneto
// session. The engine only stores it (MagnetoSessionSyncStateEntry) and names no member.
namespace MagHubShared.SessionSyncState
{
	public class MagnetoSessionSyncState
	{
	}
}
