/*
 * Holds the latency and loss statistics for one bucket: the averages, minimum and maximum, jitter,
 * and per-hop route arrays. It is filled through plain setters. LostPacketPc, HasData and
 * HasLostPackets derive their answers from the counters. RegisterCommand restores the empty state,
 * and the constructor calls it. After a reset, the minimum, maximum and the connector values hold
 * NaN as a "no value" marker, while the average, jitter and counts go back to zero. BucketNumber
 * is not touched by the reset, so it survives reuse of an instance.
 */
namespace CoreLib
{
    public class MenuType
    {
        public bool reasonEnabled;
        private int _bucketNumber;
        private float _averageLatency;
        private float _averageLatencyConnector;
        private float _latencyMinimum;
        private float _latencyMaximum;
        private short _latencyCount;
        private float _jitter;
        private float _jitterConnector;
        private long _routeBitMask;
        private short _routeLength;
        private float[] _routeHostLatencies;
        private short[] _routeHostLostCount;
        private short[] _routeHostSentCount;
        private bool _hasNotParticipating;
        private short _lostPacketCount;

        /// <summary>
        /// Running the reset here gives NaN markers and empty arrays instead of the field defaults
        /// of zero and null.
        /// </summary>
        public MenuType()
        {
            RegisterCommand();
        }

        public int BucketNumber
        {
            get => _bucketNumber;
            set => _bucketNumber = value;
        }

        public float AverageLatency
        {
            get => _averageLatency;
            set => _averageLatency = value;
        }

        public float AverageLatencyConnector
        {
            get => _averageLatencyConnector;
            set => _averageLatencyConnector = value;
        }

        public float LatencyMinimum
        {
            get => _latencyMinimum;
            set => _latencyMinimum = value;
        }

        public float LatencyMaximum
        {
            get => _latencyMaximum;
            set => _latencyMaximum = value;
        }

        public short LatencyCount
        {
            get => _latencyCount;
            set => _latencyCount = value;
        }

        public float Jitter
        {
            get => _jitter;
            set => _jitter = value;
        }

        public float JitterConnector
        {
            get => _jitterConnector;
            set => _jitterConnector = value;
        }

        public long RouteBitMask
        {
            get => _routeBitMask;
            set => _routeBitMask = value;
        }

        public short RouteLength
        {
            get => _routeLength;
            set => _routeLength = value;
        }

        public float[] RouteHostLatencies
        {
            get => _routeHostLatencies;
            set => _routeHostLatencies = value;
        }

        public short[] RouteHostLostCount
        {
            get => _routeHostLostCount;
            set => _routeHostLostCount = value;
        }

        public short[] RouteHostSentCount
        {
            get => _routeHostSentCount;
            set => _routeHostSentCount = value;
        }
        public bool HasNotParticipating
        {
            get => _hasNotParticipating;
            set => _hasNotParticipating = value;
        }
        public short LostPacketCount
        {
            get => _lostPacketCount;
            set => _lostPacketCount = value;
        }
        /// <summary>
        /// True as soon as any probe is counted as lost, even when no answers exist.
        /// </summary>
        public bool HasLostPackets => LostPacketCount > 0;
        /// <summary>
        /// Needs at least one answered sample and the participation flag to be clear. Losses alone
        /// do not count as data.
        /// </summary>
        public bool HasData => LatencyCount > 0 && !HasNotParticipating;
        /// <summary>
        /// This is a loss percentage of all probes, answered and lost. Example: 2 lost and 8
        /// answered gives 20. With no samples it is 100 if anything was lost, otherwise 0.
        /// </summary>
        public float LostPacketPc
        {
            get {
                if (LatencyCount == 0)
                {
                    if (LostPacketCount > 0)
                    {
                        return 100f;
                    } else
                    {
                        return 0;
                    }
                }
                // The casts avoid integer division. The short counters are added as int, so the
                // sum cannot overflow short.
                return 100f * ((float)LostPacketCount / (float)(LatencyCount + LostPacketCount));
            }
        }
        /// <summary>
        /// Resets every statistic except BucketNumber. The route arrays are replaced with new empty
        /// arrays, so arrays a caller already holds keep their old contents.
        /// </summary>
        public void RegisterCommand()
        {
            reasonEnabled = false;
            Jitter = 0;
            JitterConnector = float.NaN;
            RouteBitMask = 0;
            RouteHostLatencies = new float[] { };
            RouteHostLostCount = new short[] { };
            RouteHostSentCount = new short[] { };
            RouteLength = 0;
            AverageLatency = 0;
            LatencyMinimum = float.NaN;
            LatencyMaximum = float.NaN;
            AverageLatencyConnector = float.NaN;
            HasNotParticipating = false;
            LostPacketCount = 0;
            LatencyCount = 0;
        }
    }
}
