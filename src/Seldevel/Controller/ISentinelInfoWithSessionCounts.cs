/*
 * Pairs a ClientSentinelInfo with two int session counts, AllSessions and AssociatedSessions, so
 * one call returns both details and counts.
 */
namespace Seldevel.Controller
{
    using Remoting;

    #region Interface
    [Contract(SemanticVersion = "0.0.1")]
    public interface ISentinelInfoWithSessionCounts
    {
        [Member(1)]
        int AllSessions { get; set; }

        [Member(2)]
        int AssociatedSessions { get; set; }

        [Member(3)]
        ClientSentinelInfo Info { get; set; }
    }
    #endregion
}
