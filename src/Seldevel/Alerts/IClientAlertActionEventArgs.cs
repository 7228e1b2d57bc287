/*
 * Declares the data carried when an alert action fires for a client: which alert, host, session
 * and agent it concerns, which action ran, the action itself as a string, the condition flags and
 * the related trace event args. Each property carries a Member number, running 1 through 12
 * without gaps.
 */
namespace Seldevel.Alerts
{
    using Seldevel.Model;
    using Remoting;
    using System;

    #region Interface
    [Contract(SemanticVersion = "0.0.1")]
    public interface IClientAlertActionEventArgs
    {
        [Member(1)]
        int AlertID { get; set; }

        [Member(2)]
        string AlertName { get; set; }

        [Member(3)]
        int HostID { get; set; }

        [Member(4)]
        String SessionID { get; set; }

        [Member(5)]
        int AlertActionID { get; set; }

        [Member(6)]
        string AlertActionType { get; set; }

        [Member(7)]
        string SerializedAlertAction { get; set; }

        [Member(8)]
        bool ConditionStatePassed { get; set; }

        /// <summary>
        /// ConditionStatePassed and ConditionStateChanged are separate flags, so a condition can
        /// pass without changing state, or change state while failing.
        /// </summary>
        [Member(9)]
        bool ConditionStateChanged { get; set; }

        [Member(10)]
        ITraceEventArgs TraceEventArgs { get; set; }

        [Member(11)]
        string HistoryData { get; set; }

        [Member(12)]
        string AgentName { get; set; }
    }
    #endregion
}
