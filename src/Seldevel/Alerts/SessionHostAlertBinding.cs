/*
 * Binds an alert to one host within a session under its own ID; AlertConfigCollections keeps
 * these, and the four-argument constructor sets every property.
 */
namespace Seldevel.Alerts
{
    public class SessionHostAlertBinding
    {
        public SessionHostAlertBinding()
        {
        }

        public SessionHostAlertBinding(int id, int alertID, string sessionID, int hostID)
        {
            ID = id;
            AlertID = alertID;
            SessionID = sessionID;
            HostID = hostID;
        }

        public int ID { get; set; }
        public int AlertID { get; set; }
        public string SessionID { get; set; }
        public int HostID { get; set; }
    }
}
