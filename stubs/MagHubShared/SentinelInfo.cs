// Replaces the maker's MagHubShared library (not available): the hub's record of one sentinel, as
// the hub sends it to a magneto client.
namespace MagHubShared.Data_Transfer_Objects
{
	public class SentinelInfo
	{
		public long ID { get; set; }
		public string UniqueID { get; set; }
		public string Name { get; set; }
		public string SecurityKey { get; set; }
		public bool IsOnline { get; set; }
	}
}
