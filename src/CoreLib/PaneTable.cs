/*
 * Client-side proxy for the alert system. Each query or update goes to the remote service through
 * DoRemoteFunction, which is given the method's name wrapped by GetMemberName and the arguments in
 * order. The two events subscribe and unsubscribe handlers through the base class under the
 * event's name as a string. EmailSettings and ConditionStateTriggers are not served here and throw
 * InvalidOperationException on read. GetAlertActionName answers locally with a fixed name.
 */
using System;
using System.Collections.Generic;
using Remoting;
using Seldevel.Alerts;
using Seldevel.Settings.Server;
using Seldevel.Alerts.Conditions;

namespace CoreLib
{
    public class PaneTable : Remotable, IAlertSystem
    {
        public PaneTable(string serviceName, IClientTransport transport) : base(serviceName, transport)
        {
        }

        /// <summary>
        /// Handlers go to the base class under this literal name, so renaming the event without
        /// changing the string leaves the subscription keyed to the old name.
        /// </summary>
        public event ClientAlertActionFiredHandler ClientAlertActionFired
        {
            add { SubscribeEvent(value, "ClientAlertActionFired"); }
            remove { UnsubscribeEvent(value, "ClientAlertActionFired"); }
        }

        public event ClientAlertActionTestedHandler ClientAlertActionTested
        {
            add { SubscribeEvent(value, "ClientAlertActionTested"); }
            remove { UnsubscribeEvent(value, "ClientAlertActionTested"); }
        }

        public EmailSettings EmailSettings => throw new InvalidOperationException();

        public ConditionStateTrigger[] ConditionStateTriggers => throw new InvalidOperationException();

        /// <summary>
        /// This ignores alertActionTypeID and makes no remote call, so every ID gives the same
        /// name.
        /// </summary>
        public string GetAlertActionName(string alertActionTypeID)
        {
            return "AlertActionEmailBase";
        }

        public IEnumerable<AlertLogEntry> GetAlertLogEntries()
        {
            return DoRemoteFunction<IEnumerable<AlertLogEntry>>(GetMemberName(nameof(GetAlertLogEntries)));
        }


        public IEnumerable<ISessionAlertConfig> GetAllAlertConfigsForSession(string sessionID)
        {
            return DoRemoteFunction<IEnumerable<ISessionAlertConfig>>(GetMemberName(nameof(GetAllAlertConfigsForSession)), sessionID);
        }

        public void AddHostToAlert(int alertID, string sessionID, int hostID)
        {
            DoRemoteFunction(GetMemberName(nameof(AddHostToAlert)), alertID, sessionID, hostID);
        }

        public string AddMaskToAlert(int alertID, int maskID, string mask)
        {
            return DoRemoteFunction<string>(GetMemberName(nameof(AddMaskToAlert)), alertID, maskID, mask);
        }

        public void SaveAlertConfigs(IEnumerable<AlertComponentConfigBundle> configBundles)
        {
            DoRemoteFunction(GetMemberName(nameof(SaveAlertConfigs)), configBundles);
        }

        public int GetAlertConfigCount()
        {
            return DoRemoteFunction<int>(GetMemberName(nameof(GetAlertConfigCount)));
        }
    }
}
