/*
 * Per-host accumulator used by PathType that holds the accepted reading count, their sum and the
 * loss count. RegisterCommand zeroes all three and sets extension to true.
 */
namespace CoreLib
{
    public class TreeNodeList
    {
        /// <summary>
        /// Final/results variables
        /// </summary>

        internal bool extension;
        internal int LatencySPs;
        internal float LatencySum;
        internal int HostLossRLCount;

        public TreeNodeList()
        {
            extension = false;
        }

        internal void RegisterCommand()
        {
            extension = true;

            LatencySPs = 0;
            LatencySum = 0;
            HostLossRLCount = 0;
        }
    }


}
