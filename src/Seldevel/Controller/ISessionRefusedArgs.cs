/*
 * Explains a refused session with the session and Sentinel IDs as longs, a SessionRefusedReason
 * from the Sentinel message types, message text and an int session limit.
 */
namespace Seldevel.Controller
{
    using MagHubShared.Messaging.Messages.SentinelMessages;
    using Remoting;

    #region Contract
    [Contract(SemanticVersion = "0.0.1")]
    public interface ISessionRefusedArgs
    {
        [Member(1)]
        long SessionID { get; set; }

        [Member(2)]
        long SentinelID { get; set; }

        [Member(3)]
        SessionRefusedReason Reason { get; set; }

        [Member(4)]
        string Message { get; set; }

        [Member(5)]
        int SessionLimit { get; set; }
    }
    #endregion
}
