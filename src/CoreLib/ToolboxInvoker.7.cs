namespace CoreLib
{
	/// <summary>
	/// IPingServer persistence member no other part declares.
	/// </summary>
	public partial class ToolboxInvoker
	{
		/// <summary>
		/// Size of the legacy single-file session store, or null when there is none.
		/// </summary>
		public long? GetLegacySessionFileSize()
		{
			return PaneProvider.LoadEmulator();
		}
	}
}
