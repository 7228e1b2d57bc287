/*
 * Settable statistics record: latency average, minimum and maximum, sent and lost counts, jitter,
 * host and route IDs, route bitmask and length; only Timestamp is read-only.
 */
using Seldevel.Model;
using System;

namespace CoreLib
{
    public interface OutlineConverter
    {
        float LatencyAverage { get; set; }
        float LatencyMinimum { get; set; }
        float LatencyMaximum { get; set; }
        int SentCount { get; set; }
        int LostCount { get; set; }
        bool HasStartStop { get; set; }
        bool HasNonParticipating { get; set; }
        float Jitter { get; set; }
        int HostDbID { get; set; }
        long RouteBitMask { get; set; }
        short RouteLength { get; set; }
        DateTime Timestamp { get; }
        int RouteID { get; set; }
    }
}
