namespace Seldevel.ViewModel
{
	using Newtonsoft.Json;
	using Seldevel.Common;
	using Seldevel.Controller;
	using CoreLib;

	/// <summary>
	/// Base class for details about trace/summary windows.
	/// </summary>
	public class WindowDetails
	{
		/// <summary>
		/// Gets/sets the window position.
		/// </summary>
		public SeldevelRect WindowPosition { get; set; }

		/// <summary>
		/// Gets/sets the position of the splitter bar (or -1 for default).
		/// </summary>
		public float SplitterBarLocation { get; set; }

		/// <summary>
		/// Gets/sets the column sizes/display states (or null for default).
		/// </summary>
		public BuilderList ColumnDisplayStates { get; set; }

		/// <summary>
		/// Gets/sets the time graph view period.
		/// </summary>
		public System.TimeSpan TimeGraphViewPeriod { get; set; }

		/// <summary>
		/// Gets/sets the focus period.
		/// </summary>
		public double FocusPeriod { get; set; }
	}
}
