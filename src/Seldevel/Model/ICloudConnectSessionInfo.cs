namespace Seldevel.Model
{
    using System;
    using Remoting;
    using Seldevel.Controller;

    /// <summary>
    /// State of one session as exchanged with the hub.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface ICloudConnectSessionInfo
    {
        [Member(1)]
        string OriginalTarget { get; set; }

        [Member(2)]
        DateTime LastSampleSetPersistedDateTime { get; set; }

        [Member(3)]
        DateTime LastSampleSetCollectedDateTime { get; set; }

        [Member(4)]
        string SessionUniqueID { get; set; }

        [Member(5)]
        long HubSessionID { get; set; }

        [Member(6)]
        long LastSampleSetDbId { get; set; }

        [Member(7)]
        CollectorMode Status { get; set; }
    }
}
