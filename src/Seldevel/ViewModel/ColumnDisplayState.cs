namespace Seldevel.ViewModel
{
    /// <summary>
    /// Represents the current visibility and width of a column.
    /// </summary>
    public class ColumnDisplayState
    {
        /// <summary>
        /// Position of the column in the layout.
        /// </summary>
        public int Index { get; set; }
        public double Width { get; set; }
        public string ColDefName { get; set; }
        public bool Hidden { get; set; }
    }
}
