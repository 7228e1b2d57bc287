using System;
using Remoting;
using Utils;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// One time bucket of trace samples toward the target hop. Samples are fed one at a time
    /// through ShowIcon, and derived values are kept as running figures.
    /// </summary>
    [ConstructClass(ConstructType.Class)]
    public class Pane : IDataPointBucket, IDisposable
    {
        public long Period { get; set; }

        public bool IsStartTrace { get; set; }

        public int UnitNumber { get; set; }

        public float FirstLatency { get; set; }

        public float LatencyMinimum { get; set; }

        public float LatencyMaximum { get; set; }

        public float Jitter { get; set; }

        public bool IncreaseConnection
        {
            get { return LatencyStatCalculator.IncreaseConnection(FirstLatency); }
        }

        public bool FirstIsNotParticipating
        {
            get { return LatencyStatCalculator.SaveFunction(FirstLatency); }
        }

        /// <summary>
        /// Starts at the same marker value that ShowIcon falls back to when the average becomes
        /// NaN.
        /// </summary>
        public float AverageLatency { get; set; } = LatencyStatCalculator.previousAddress;

        public short LatencyCount { get; set; }

        public bool HasNotParticipating { get; set; }

        /// <summary>
        /// Loss as a percent of all samples in the bucket. For example, 3 lost and 9 measured gives
        /// 100 * 3 / 12 = 25.
        /// </summary>
        public float LostPacketPc
        {
            get
            {

                // With no measured samples the divisor would hold only lost packets, so the result
                // is forced to 100 or 0.
                if (LatencyCount == 0)
                {
                    // if there are no plot points, but we have lost packets... 100%, if not ... 0%
                    if (LostPacketCount > 0)
                        return 100f;
                    else
                        return 0f;
                }
                return 100f * LostPacketCount / (LatencyCount + LostPacketCount);
            }
        }

        public short LostPacketCount { get; set; }

        public bool QuoteForm
        {
            get { return LostPacketCount > 0; }
        }

        /// <summary>
        /// A bucket that saw any sample LatencyStatCalculator.SaveFunction accepted does not count as
        /// holding data, even if it has latencies.
        /// </summary>
        public bool HasData
        {
            get { return LatencyCount > 0 && HasNotParticipating == false; }
        }


   
        /// <summary>
        /// Lost samples raise LostPacketCount and other flagged samples set HasNotParticipating.
        /// Neither kind touches the min, max or average.
        /// </summary>
        public void ShowIcon(float latency)
        {
            if (LatencyStatCalculator.IncreaseConnection(latency))
            {
                LostPacketCount++;
                return;
            }

            if (LatencyStatCalculator.SaveFunction(latency))
            {
                HasNotParticipating = true;
                return;
            }
            // Zero is treated as unset, so a genuine 0 latency will not stick as the minimum.
            if (LatencyMinimum == 0 || latency < LatencyMinimum)
                LatencyMinimum = latency;

            if (LatencyMaximum == 0 || latency > LatencyMaximum)
                LatencyMaximum = latency;

            // The running average is rebuilt from the previous average times the count. For
            // example, an average of 10 over 2 samples plus a new 16 gives 36 / 3 = 12.
            var totalLatency = (AverageLatency * LatencyCount) + latency;
            LatencyCount++;
            AverageLatency = totalLatency / LatencyCount;
            // Keeps a NaN from spreading through later averages by resetting to the marker value.
            if (float.IsNaN(AverageLatency))
            {
                AverageLatency = LatencyStatCalculator.previousAddress;
            }
        }

        /// <summary>
        ///     SampleSets collection end index that this data point crosses
        /// </summary>
        public int SampleSetIndexEnd { get; set; }

        /// <summary>
        ///     SampleSets collection start index that this data point crosses
        /// </summary>
        public int SampleSetIndexStart { get; set; }

        public long RouteBitMask { get; set; }

        public short RouteLength { get; set; }

        public float[] RouteHostLatencies { get; set; }

        public short[] RouteHostSentCount { get; set; }

        public short[] RouteHostLostCount { get; set; }

        private bool _disposed;
        /// <summary>
        /// Only sets the flag, since the bucket holds no resources to release.
        /// </summary>
        protected virtual void RegisterCommand(bool tranPts)
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }
        public void Dispose()
        {
            // Call protected virtual method to do the work and pass
            // true to indicate that we are disposing managed and unmanaged resources.
            RegisterCommand(true);
        }

    }

}
