/*
 * Settable snapshot of a collector's identity and state. It holds a TargetHostID int where
 * ICollector exposes a TargetHost object. Its other members match ICollector properties, except
 * ConfigurationID, which ICollector offers through GetConfigurationID.
 */
namespace Seldevel.Controller
{
    using Remoting;
    using System;

    [Contract(SemanticVersion = "0.0.1")]
    public interface IRemoteCollector
    {
        [Member(1)]
        string CollectorID { get; set; }

        [Member(2)]
        int TargetHostID { get; set; }

        [Member(3)]
        String SessionID { get; set; }

        [Member(4)]
        string ConfigurationID { get; set; }

        [Member(5)]
        string OriginalTarget { get; set; }

        [Member(6)]
        DateTime FirstStartedAt { get; set; }

        [Member(7)]
        string SentinelID { get; set; }

        [Member(8)]
        long HubSentinelID { get; set; }

        [Member(9)]
        bool IsTracingFullRoute { get; set; }

        [Member(10)]
        bool RequiresResetToStart { get; set; }
    }
}
