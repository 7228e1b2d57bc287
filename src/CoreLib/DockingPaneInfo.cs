using System;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// Status of a trace operation. Communicates state transitions and timeouts occurring
    /// during trace, as well as errors. Can be serialized to JSON by NewtonSoft JSON.NET
    /// library.
    /// </summary>
    [Remoting.ConstructClass(Remoting.ConstructType.Proxy)]
    public class DockingPaneInfo : ITraceResult
    {
        string collectorID_;
        /// <summary>
        /// Declared int, unlike the long TraceNumber in the trace event arguments.
        /// </summary>
        int traceNumber_;
        DateTime traceDate_;
        /// <summary>
        /// SeqNumber is a ushort, so it can hold hop indexes 0 to 65535 only.
        /// </summary>
        ushort seqNumber_;
        float latency_;
        int hopHostID_;
        string error_;
        bool isEndpoint_;
        bool timedOut_;
        bool completed_;

        /// <summary>
        /// Initializes trace information with dummy values.
        /// </summary>
        public DockingPaneInfo()
        {
            // Empty strings rather than null let ToString and the JSON output run without null
            // checks.
            this.collectorID_ = String.Empty;
            this.traceNumber_ = 0;
            this.seqNumber_ = 0;
            // UtcNow is the creation time, not the trace time; deserialization and callers are
            // expected to overwrite it.
            this.traceDate_ = DateTime.UtcNow;
            // NaN means no measured latency; zero would look like a real, instant reply.
            this.latency_ = float.NaN;
            this.hopHostID_ = 0;
            this.error_ = String.Empty;
            this.isEndpoint_ = false;
            this.timedOut_ = false;
            this.completed_ = false;
        }

        /// <summary>
        /// Initializes trace information with dummy values. The specified error message, however,
        /// overrides the corresponding dummy information defined in the default constructor.
        /// </summary>
        public DockingPaneInfo(string errorMessage, string collectorID)
        {
            // Unlike the default constructor, collectorID and errorMessage are taken as passed and
            // may be null.
            this.collectorID_ = collectorID;
            this.traceNumber_ = 0;
            this.seqNumber_ = 0;
            this.traceDate_ = DateTime.UtcNow;
            this.latency_ = float.NaN;
            this.hopHostID_ = 0;
            this.error_ = errorMessage;
            this.isEndpoint_ = false;
            this.timedOut_ = false;
            this.completed_ = false;
        }

        /// <summary>
        /// Parses JSON string representation of trace information.
        /// </summary>
        /// <param name="jsonString">NewtonSoft JSON.NET library serialized
        /// JSON string representation of TraceInfoErrorEventArgs object.</param>
        /// <returns>Trace information object, or initialized-in-constructor instance on parse error.</returns>
        public static DockingPaneInfo Parse(string jsonString)
        {
            // Never throws; on a failed parse it returns an object whose ErrorMsg carries the
            // exception message and whose CollectorID is empty.
            try
            {
                // Parse JSON -> trace event object
                return Newtonsoft.Json.JsonConvert.DeserializeObject<DockingPaneInfo>(jsonString);
            }
            catch (Exception found)
            {
                // Callers tell a parse failure from a real result only by ErrorMsg, since the
                // other values are the constructor defaults.
                return new DockingPaneInfo(found.Message, /* errorMessage */
                    String.Empty /* collectorID */);
            }
        }

        /// <summary>
        /// Serializes trace information using Newtonsoft JSON library.
        /// </summary>
        /// <returns>JSON formatted string representation of this object.</returns>
        public string ToJson()
        {
            // Serializes the public properties, so Parse can rebuild the same object from this
            // output.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Returns easily readable string representation of trace event.
        /// </summary>
        /// <returns>Easily readable string representation of trace event.</returns>
        public override string ToString()
        {
            // Latency is formatted by a helper, with "-" passed as an argument, so the NaN latency
            // of failed hops may show as "-".
            return String.Format("seq: {0}, hopHostID: {1}, latency: {2}, error: {3}",
                this.SeqNumber,
                this.HopHostID,
                LatencyStatCalculator.DisconnectCondition(this.Latency, 2, "-", EmulatorList.reasonEnabled),
                this.ErrorMsg);
        }

        #region ITraceResult Members

        /// <summary>
        /// ID of collector that performed trace.
        /// </summary>
        public string CollectorID
        {
            get { return collectorID_; }
            set { collectorID_ = value; }
        }

        /// <summary>
        /// Unique number associated with this trace (specifically the group of hops).
        /// </summary>
        public int TraceNumber
        {
            get { return traceNumber_; }
            set { traceNumber_ = value; }
        }

        /// <summary>
        /// UTC date-time of trace.
        /// </summary>
        public DateTime TraceDate
        {
            get { return traceDate_; }
            set { traceDate_ = value; }
        }

        /// <summary>
        /// Zero-based sequence number of hop.
        /// </summary>
        public ushort SeqNumber
        {
            get { return seqNumber_; }
            set { seqNumber_ = value; }
        }

        /// <summary>
        /// Trace latency to this hop. If error occurs, this value is NaN.
        /// </summary>
        public float Latency
        {
            get { return latency_; }
            set { latency_ = value; }
        }

        /// <summary>
        /// Database ID of host of hop.
        /// </summary>
        public int HopHostID
        {
            get { return hopHostID_; }
            set { hopHostID_ = value; }
        }

        /// <summary>
        /// Error message, if any, resulting from trace.
        /// </summary>
        public string ErrorMsg
        {
            get { return error_; }
            set { error_ = value; }
        }

        /// <summary>
        /// True if hop did not time out and is the endpoint.
        /// </summary>
        public bool IsEndpoint
        {
            get { return isEndpoint_; }
            set { isEndpoint_ = value; }
        }

        /// <summary>
        /// True if hop timed out.
        /// </summary>
        public bool TimedOut
        {
            get { return timedOut_; }
            set { timedOut_ = value; }
        }

        /// <summary>
        /// True if trace completed successfully.
        /// </summary>
        public bool Completed
        {
            get { return completed_; }
            // Completed describes the whole trace, while IsEndpoint and TimedOut describe this
            // hop.
            set { completed_=value; }
        }
        #endregion
    }
}
