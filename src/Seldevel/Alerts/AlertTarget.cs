/*
 * Names one alert target: a host ID within a session.
 */
namespace Seldevel.Alerts
{
    public class AlertTarget
    {
        public string SessionID { get; set; }
        public int HostID { get; set; }
    }
}
