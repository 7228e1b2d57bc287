// Replaces the maker's MagHubShared library (not available): a magneto account's session limit and
// the number of its sessions running.
namespace MagHubShared
{
	public class EntitledAndRunningSessionsResult
	{
		public int EntitledCount { get; set; }
		public int RunningCount { get; set; }
	}
}
