/*
 * Reports a Sentinel, identified by a unique string ID, going online or offline through the
 * IsOnline flag.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(SemanticVersion = "0.0.1")]
    public interface IMagnetoSentinelOnlineStatusChangedArgs
    {
        [Member(1)]
        string SentinelUniqueID { get; set; }

        [Member(2)]
        bool IsOnline { get; set; }
    }
}
