/*
 * Pairs a host ID with an alert flag, matching the arguments of ICollector's SetHostHasAlert.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(SemanticVersion = "0.0.1")]
    public interface IHostHasAlertChangedArgs
    {
        [Member(1)]
        int HostID { get; set; }

        [Member(2)]
        bool HasAlert { get; set; }
    }
}
