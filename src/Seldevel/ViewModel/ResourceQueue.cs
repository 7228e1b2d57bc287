namespace Seldevel.ViewModel
{
    using System.Collections.Generic;

	#region WindowDetails

	/// <summary>
	/// Contains information about the position of the window to launch and the state of the associated control
	/// that must be set.
	/// </summary>
	public class TraceWindowDetails : WindowDetails
	{
		/// <summary>
		/// Gets/sets the list of host IDs that have visible time graphs
		/// </summary>
		public List<int> TimeGraphHostIDs { get; set; } = new List<int>();

		/// <summary>
		/// Gets/sets the session ID to view
		/// </summary>
		public string SessionID { get; set; }
	}

	/// <summary>
	/// Contains information about the position of the window to launch and the state of the associated control
	/// that must be set.
	/// </summary>
	public class SummaryWindowDetails : WindowDetails
	{
		/// <summary>
		/// Gets the summary target items that should be shown on the screen.
		/// </summary>
		public List<SummaryHostDetails> Items { get; set; } = new List<SummaryHostDetails>();

		/// <summary>
		/// Gets/sets a flag indicating that the summary is an AllTargets summary.
		/// </summary>
		public bool IsAllTargets { get; set; }

		/// <summary>
		/// Gets/sets the unique ID of the summary with which this details object is associated.
		/// </summary>
		public string SummaryUniqueID { get; set; }

		/// <summary>
		/// Gets/sets the trace interval to set on the summary.
		/// </summary>
		public double TraceInterval { get; set; }
	}

	#endregion

	#region Support

	/// <summary>
	/// Specifies visibility states for target (host) items in a summary
	/// </summary>
	public class SummaryHostDetails
	{
		/// <summary>
		/// Gets/sets the target (host) ID to which this item pertains
		/// </summary>
		public string SessionID { get; set; }

		/// <summary>
		/// Gets/sets the uniquel identifying ID for the item.
		/// </summary>
		public int HostID { get; set; }

		/// <summary>
		/// Gets/sets a flag indicating that a time graph should be visible...
		/// </summary>
		public bool ShowTimeGraph { get; set; }
	}

	#endregion
}
