namespace CoreLib
{
    /// <summary>
    /// Target to trace.
    /// </summary>
    [Remoting.ConstructClass(Remoting.ConstructType.Proxy)]
    public class ActivatorType : Seldevel.Model.ISummaryItem
    {
        string collectorID_;
        int hostID_;
        int dbID_;
        /// <summary>
        /// HostEvents and Collector are object references, not IDs, so they have meaning only in
        /// the process where they were set.
        /// </summary>
        Seldevel.Controller.IHostEvents hostEvents_;
        Seldevel.Controller.ICollector collector_;

        /// <summary>
        /// Specifies ID of collector in use for this host.
        /// </summary>
        public string CollectorID
        {
            get { return collectorID_; }
            set { collectorID_ = value; }
        }

        /// <summary>
        /// ID of host to trace.
        /// </summary>
        public int HostID
        {
            get { return hostID_; }
            set { hostID_ = value; }
        }

        /// <summary>
        /// Database ID of host to trace.
        /// </summary>
        public int DbID
        {
            get { return dbID_; }
            set { dbID_ = value; }
        }

        /// <summary>
        /// Generates and raises events in response to traces.
        /// </summary>
        public Seldevel.Controller.IHostEvents HostEvents
        {
            get { return hostEvents_; }
            set { hostEvents_ = value; }
        }

        /// <summary>
        /// Collects trace information. This is null on remote clients, but
        /// set on server instances.
        /// </summary>
        public Seldevel.Controller.ICollector Collector
        {
            // Null on remote clients; only server instances set it, so client code must check for
            // null before use.
            get { return collector_; }
            set { collector_ = value; }
        }

    }
}
