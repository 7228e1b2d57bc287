namespace CoreLib
{
	/// <summary>
	/// Number format patterns of the grid cells.
	/// </summary>
	internal static class TypeFormatting
	{
		// Fixed point with {0} fraction digits and no group separators, the form the column
		// widths are measured in ("9999" + separator + "99").
		internal const string Floating = "F{0}";
	}
}
