using System;
using System.Linq;
using CoreLib;

namespace CoreLib
{
    /// <summary>
    /// Information about a Trace Event all wrapped up with context what the trace was all about.
    /// </summary>
    [Remoting.ConstructClass(Remoting.ConstructType.Proxy)]
    public class PluginLoader : Seldevel.Model.ITraceEventArgs
    {
        string collectorID_;
        int hostID_;
        DateTime traceDate_;
        TimeSpan traceInterval_;
        int hopNumber_;
        bool traceComplete_;
        /// <summary>
        /// Holds host IDs in route order; may be null when built with either constructor, because
        /// neither sets it.
        /// </summary>
        int[] routeHosts_;
        /// <summary>
        /// May be NaN when the last hop timed out, and NaN compares unequal even to itself.
        /// </summary>
        float latency_;
        /// <summary>
        /// Declared long here, while the trace result type uses int for the same number, so a
        /// conversion between the two can overflow.
        /// </summary>
        long traceNumber_;

        /// <summary>
        /// Initializes the arguments with the specified data.
        /// </summary>
        /// <param name="collectorID">ID of collector data pertains to.</param>
        /// <param name="hostID">ID of host data pertains to.</param>
        /// <param name="traceDate">Date and time of trace.</param>
        public PluginLoader(string collectorID, int hostID, DateTime traceDate)
        {
            // Only collector, host and date are set; every other value keeps its default (0,
            // false, null) until assigned.
            this.collectorID_ = collectorID;
            this.hostID_ = hostID;
            this.traceDate_ = traceDate;
        }

        /// <summary>
        /// Called during deserialization of remoting event args.
        /// </summary>
        public PluginLoader()
        {
        }

        /// <summary>
        /// ID of collector for host.
        /// </summary>
        public string CollectorID
        {
            get { return collectorID_; }
            set { collectorID_ = value; }
        }

        /// <summary>
        /// ID of host.
        /// </summary>
        public int HostID
        {
            get { return hostID_; }
            set { hostID_ = value; }
        }

        /// <summary>
        /// Date and time of trace.
        /// </summary>
        public DateTime TraceDate
        {
            get { return traceDate_; }
            set { traceDate_ = value; }
        }

        /// <summary>
        /// Duration of trace. This is the time it took from sending the first
        /// request until receiving a response from the destination, or until 
        /// timeout occurred.
        /// </summary>
        public TimeSpan TraceInterval
        {
            get { return traceInterval_; }
            set { traceInterval_ = value; }
        }

        /// <summary>
        /// Number of hops.
        /// </summary>
        public int HopNumber
        {
            get { return hopNumber_; }
            set { hopNumber_ = value; }
        }

        /// <summary>
        /// True if trace to destination host is complete, or false if an intermediate
        /// router did not respond.
        /// </summary>
        public bool TraceComplete
        {
            get { return traceComplete_; }
            set { traceComplete_ = value; }
        }

        /// <summary>
        /// Host ID's representing route to destination.
        /// </summary>
        public int[] RouteHosts
        {
            get { return routeHosts_; }
            set { routeHosts_ = value; }
        }

        /// <summary>
        /// Trace time in milliseconds to destination. Returns just the hop
        /// time if trace never completed to destination. Returns NaN if the
        /// last hop timed out.
        /// </summary>
        public float Latency
        {
            get { return latency_; }
            set { latency_ = value; }
        }

        /// <summary>
        /// Unique number associated with this trace (specifically this batch of hops).
        /// </summary>
        public long TraceNumber
        {
            get { return traceNumber_; }
            set { traceNumber_ = value; }
        }
    }
}
