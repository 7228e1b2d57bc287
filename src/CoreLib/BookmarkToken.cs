namespace CoreLib
{
    /// <summary>
    /// A class for storing route data for a packet in a temporary
    /// structure.
    /// </summary>
    public class BookmarkToken
    {
        /// <summary>
        /// Constructs a new token instance that can be used to store information.
        /// </summary>
        public BookmarkToken()
        {
            // All counters start at zero, giving an empty sample range until they are set.
            // HostIndexes is not set here and stays null, so callers must assign it before reading
            // it.
            HopCount = 0;
            SampleStart = 0;
            SampleEnd = 0;
        }

        /// <summary>
        /// Gets or sets the number of hopcounts
        /// </summary>
        public int HopCount { get; set; }

        /// <summary>
        /// Gets or sets the starting time of the packet
        /// </summary>
        public int SampleStart { get; set; }

        /// <summary>
        /// Gets or sets the ending time of the packet
        /// </summary>
        public int SampleEnd { get; set; }

        /// <summary>
        /// Gets the list of nodes on the route to the destination
        /// </summary>
        public int[] HostIndexes { get; set; }
    }

}
