using System.Collections.Generic;

namespace CoreLib
{
    /// <summary>
    /// Stores measurement information for an IP address
    /// </summary>
    public class StoreInfo
    {
        /// <summary>
        /// Constructs a new instance of the store info
        /// </summary>
        public StoreInfo()
        {
        }

        /// <summary>
        /// Gets or sets the IP address of the node
        /// </summary>
        public string IPAddress { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the host name of the node
        /// </summary>
        public string HostName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the unique identifier
        /// </summary>
        public string UniqueID { get; set; }

        /// <summary>
        /// Gets or sets the host ID
        /// </summary>
        public int HostID { get; set; }

        /// <summary>
        /// Gets or sets the number of samples collected
        /// </summary>
        public int SampleCount { get; set; }

        /// <summary>
        /// Gets or sets the starting time of the measurements
        /// </summary>
        public int StartOffset { get; set; }

        /// <summary>
        /// Gets the list of latencies in milliseconds
        /// </summary>
        public List<short> Latencies { get; set; }

        /// <summary>
        /// Gets the latency fractions of a millisecond
        /// </summary>
        public List<short> LatencyFractions { get; set; }

        /// <summary>
        /// Registers a command latency
        /// </summary>
        /// <param name="bookend">The ending time marker</param>
        /// <param name="duration">The duration of the time measured</param>
        public void RegisterCommand(int bookend, short duration)
        {
            // Pads the list until Latencies.Count + StartOffset reaches bookend, repeating
            // duration in each new slot. Example: StartOffset 10, 3 entries, bookend 15 adds 2
            // copies. Does nothing if bookend is already covered; throws if Latencies is null.
            while ((Latencies.Count + StartOffset) < bookend)
            {
                Latencies.Add(duration);
                // SampleCount rises once per added entry, so it grows in step with Latencies.
                SampleCount++;
            }
        }
    }

}
