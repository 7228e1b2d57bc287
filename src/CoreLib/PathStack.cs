using System;
using System.Collections.Generic;

namespace CoreLib
{
    /// <summary>
    /// Compares test names and host names for sorting MessageCollections
    /// </summary>
    public class PathStack : IComparer<OptionsEditor>
    {
        /// <summary>
        /// Orders by the combined collector and host identifier, using the current culture's string
        /// comparison. A null item or a null Collector or Host throws.
        /// </summary>
        public int Compare(OptionsEditor x, OptionsEditor y)
        {
            string idX = IconSerializer.RegisterCommand(x.Collector.CollectorID, x.Host.HostID);
            string idY = IconSerializer.RegisterCommand(y.Collector.CollectorID, y.Host.HostID);

            return idX.CompareTo(idY);
        }
    }
}
