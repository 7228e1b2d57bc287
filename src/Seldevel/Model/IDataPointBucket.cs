namespace Seldevel.Model
{
    using System;
    using Remoting;

    /// <summary>
    /// One time bucket of samples of a host. UnitNumber counts buckets back from the end of the
    /// request; Period is the bucket width in ticks.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface IDataPointBucket : IDisposable
    {
        [Member(1)]
        long Period { get; set; }

        [Member(2)]
        bool IsStartTrace { get; set; }

        [Member(3)]
        int UnitNumber { get; set; }

        [Member(4)]
        float FirstLatency { get; set; }

        [Member(5)]
        float LatencyMinimum { get; set; }

        [Member(6)]
        float LatencyMaximum { get; set; }

        [Member(7)]
        float Jitter { get; set; }

        [Member(8)]
        float AverageLatency { get; set; }

        [Member(9)]
        short LatencyCount { get; set; }

        [Member(10)]
        bool HasNotParticipating { get; set; }

        [Member(11)]
        short LostPacketCount { get; set; }

        [Member(12)]
        long RouteBitMask { get; set; }

        [Member(13)]
        short RouteLength { get; set; }

        [Member(14)]
        float[] RouteHostLatencies { get; set; }

        [Member(15)]
        short[] RouteHostSentCount { get; set; }

        [Member(16)]
        short[] RouteHostLostCount { get; set; }

        bool FirstIsNotParticipating { get; }
    }
}
