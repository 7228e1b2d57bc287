/*
 * Records one run of an alert action: the alert, action and condition IDs, the action type and
 * description, the session and host, the time, and the condition state.
 * PaneTable.GetAlertLogEntries returns these from the remote side.
 */
using Remoting;
using System;

namespace Seldevel.Alerts
{
    [ConstructClass(ConstructType.CommandDTO)]
    public class AlertLogEntry : IAlertLogEntry
    {
        public AlertLogEntry()
        {
        }
        public int ID { get; set; }
        public int AlertID { get; set; }
		public int AlertActionID { get; set; }
		public string AlertActionType { get; set; }
		public int AlertConditionID { get; set; }
        public string SessionID { get; set; }
        public int HostID { get; set; }
		public DateTime Timestamp { get; set; }
		public ConditionTriggeredState ConditionState { get; set; }
		public string ActionDesc { get; set; }
	}
}
