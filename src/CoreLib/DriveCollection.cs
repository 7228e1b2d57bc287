/*
 * Plain data record for one change to a device entry, tagged with a sentinel id.
 */
using System;

namespace CoreLib
{
	public class DriveCollection
	{
		public ConditionToken Type { get; set; }
		public StoreOptions Item { get; set; }
		public int Index { get; set; }
		public long SentinelID { get; set; }
	}
}
