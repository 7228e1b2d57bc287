namespace Seldevel.Model
{
    using System;
    using Remoting;

    /// <summary>
    /// One hop of one trace. RouteHosts lists the host IDs of the route to the destination.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface ITraceEventArgs
    {
        [Member(1)]
        string CollectorID { get; set; }

        [Member(2)]
        int HostID { get; set; }

        [Member(3)]
        DateTime TraceDate { get; set; }

        [Member(4)]
        TimeSpan TraceInterval { get; set; }

        [Member(5)]
        int HopNumber { get; set; }

        [Member(6)]
        bool TraceComplete { get; set; }

        [Member(7)]
        int[] RouteHosts { get; set; }

        [Member(8)]
        long TraceNumber { get; set; }
    }
}
