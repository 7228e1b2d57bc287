/*
 * Remoting contract for a logged alert row with ten Member-tagged fields linking alert, action,
 * condition, session and host IDs with a timestamp.
 */
using System;

using Remoting;

namespace Seldevel.Alerts
{
    /// <summary>
    /// Summary of an alert that was logged for a user
    /// </summary>
    [Contract(1)]
    public interface IAlertLogEntry
    {
        [Member(1)]
        int ID { get; set; }

        [Member(2)]
        int AlertID { get; set; }

        [Member(3)]
        int AlertActionID { get; set; }

        [Member(4)]
        string AlertActionType { get; set; }

        [Member(5)]
        int AlertConditionID { get; set; }

        [Member(6)]
        string SessionID { get; set; }

        [Member(7)]
        int HostID { get; set; }

        [Member(8)]
        DateTime Timestamp { get; set; }

        /// <summary>
        /// Typed as ConditionTriggeredState, so values 0 to 3 map to its four states.
        /// </summary>
        [Member(9)]
        ConditionTriggeredState ConditionState { get; set; }

        [Member(10)]
        string ActionDesc { get; set; }
    }
}
