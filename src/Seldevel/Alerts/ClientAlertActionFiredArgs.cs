/*
 * Carries the details of one fired alert action: the alert and its name, the host and session, the
 * action ID, type and serialized form, two condition-state flags, trace arguments, history data
 * and agent name. It is marked CommandDTO like the other types passed through the remoting calls.
 */
using Remoting;
using Seldevel.Model;

namespace Seldevel.Alerts
{
    [ConstructClass(ConstructType.CommandDTO)]
    public class ClientAlertActionFiredArgs : IClientAlertActionEventArgs
    {
        public ClientAlertActionFiredArgs()
        {
        }
        public int AlertID { get; set; }
        public string AlertName { get; set; }
        public int HostID { get; set; }
        public string SessionID { get; set; }
        public int AlertActionID { get; set; }
        public string AlertActionType { get; set; }
        public string SerializedAlertAction { get; set; }
        public bool ConditionStatePassed { get; set; }
        public bool ConditionStateChanged { get; set; }
        public ITraceEventArgs TraceEventArgs { get; set; }
        public string HistoryData { get; set; }
        public string AgentName { get; set; }
    }
}
