namespace CoreLib
{
    /// <summary>
    /// Represents a token that is sent in an echo request
    /// </summary>
    public class PartitionToken
    {
        /// <summary>
        /// Constructs a new token
        /// </summary>
        public PartitionToken()
        {
            Comment = string.Empty;
            SampleNum = 0;
            // HostNum starts at -1 rather than 0, so an unassigned host number is told apart from
            // host index 0. SampleNum starts at 0.
            HostNum = -1;
        }

        /// <summary>
        /// Gets or sets the comment for the packet
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Gets the sample number of the packet
        /// </summary>
        public int SampleNum { get; set; }

        /// <summary>
        /// Gets the host number of the packet
        /// </summary>
        public int HostNum { get; set; }
    }

}
