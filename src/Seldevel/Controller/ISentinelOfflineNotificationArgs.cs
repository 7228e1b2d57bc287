/*
 * Notice tying a Sentinel ID and a session ID to a message text and an IsConfigured flag.
 */
namespace Seldevel.Controller
{
    using Remoting;

    #region Interface
    [Contract(SemanticVersion = "0.0.1")]
    public interface ISentinelOfflineNotificationArgs
    {
        [Member(1)]
        long SentinelID { get; set; }

        /// <summary>
        /// SessionID is a long here, unlike the string session IDs used by ICollector.
        /// </summary>
        [Member(2)]
        long SessionID { get; set; }

        [Member(3)]
        string Message { get; set; }

        [Member(4)]
        bool IsConfigured { get; set; }
    }
    #endregion
}
