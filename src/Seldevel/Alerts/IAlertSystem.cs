/*
 * Alert subsystem contract: it raises fired and tested client action events, exposes email
 * settings and condition-state triggers, reads log entries and per-session alert configs, saves
 * config bundles, attaches hosts or masks to alerts, and counts configs.
 */
using CoreLib;
using Seldevel.Settings.Server;
using System.Collections.Generic;
using Seldevel.Common;
using Seldevel.Licensing;

namespace Seldevel.Alerts
{
    public interface IAlertSystem
    {
        event ClientAlertActionFiredHandler ClientAlertActionFired;
        event ClientAlertActionTestedHandler ClientAlertActionTested;

        /// <summary>
        /// Defines the SMTP settings keys that the alert system uses to send alert 
        /// notifications via SMTP.
        /// </summary>
        EmailSettings EmailSettings { get; }
        ConditionStateTrigger[] ConditionStateTriggers { get; }

        string GetAlertActionName(string alertActionTypeID);
        IEnumerable<AlertLogEntry> GetAlertLogEntries();
        IEnumerable<ISessionAlertConfig> GetAllAlertConfigsForSession(string sessionID);
        void SaveAlertConfigs(IEnumerable<AlertComponentConfigBundle> configBundles);
        void AddHostToAlert(int alertID, string sessionID, int hostID);
        /// <summary>
        /// Unlike AddHostToAlert, this takes a mask ID and string and returns a string.
        /// </summary>
        string AddMaskToAlert(int alertID, int maskID, string mask);
        int GetAlertConfigCount();
    }
}
