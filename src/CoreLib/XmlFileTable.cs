namespace CoreLib
{
    /// <summary>
    /// Describes a change to a summary.
    /// </summary>
    [Remoting.ConstructClass(Remoting.ConstructType.Proxy)]
    public class XmlFileTable : Seldevel.Model.ISummaryChangedEventArgs
    {
        /// <summary>
        /// All members are plain fields with public setters, so a deserializer can fill them in
        /// after using the default constructor.
        /// </summary>
        Seldevel.Model.SummaryChangeType changeType_;
        int hostID_;
        string collectorID_;
        string summaryGuid_;

        #region ISummaryChangedEventArgs Members
        /// <summary>
        /// Type of change.
        /// </summary>
        public Seldevel.Model.SummaryChangeType ChangeType
        {
            get { return changeType_; }
            set { changeType_ = value; }
        }

        /// <summary>
        /// Host ID, or -1 if type of change is TargetChanged.
        /// </summary>
        public int HostID
        {
            // Holds -1 when ChangeType is TargetChanged, so check ChangeType before using it as a
            // host ID.
            get { return hostID_; }
            set { hostID_ = value; }
        }

        /// <summary>
        /// Collector ID, or null if type of change is TargetChanged.
        /// </summary>
        public string CollectorID
        {
            // Null when ChangeType is TargetChanged.
            get { return collectorID_; }
            set { collectorID_ = value; }
        }

        /// <summary>
        /// Unique ID (GUID) of summary.
        /// </summary>
        public string SummaryGuid
        {
            get { return summaryGuid_; }
            set { summaryGuid_ = value; }
        }
        #endregion
    }
}
