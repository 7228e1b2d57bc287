/*
 * Pairs an alert ID with a host ID, as an ISessionAlertConfig from the remote calls.
 */
using Remoting;

namespace Seldevel.Alerts
{
    [ConstructClass(ConstructType.CommandDTO)]
    public class SessionAlertConfig : ISessionAlertConfig
    {
        public SessionAlertConfig()
        {
        }
        public int AlertID { get; set; }
        public int HostID { get; set; }
    }
}
