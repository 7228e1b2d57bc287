/*
 * Alert configuration contract: methods accept bundles, host-mask and session-host bindings,
 * configs, conditions and actions, five methods take a single string, ReduceControl returns the
 * whole AlertConfigCollections, and alert log entries can be added with an int or listed.
 */
using Seldevel.Alerts;
using System.Collections.Generic;

namespace CoreLib
{
    public interface PluginManager
    {
        void RegisterCommand(AlertComponentConfigBundle reasonEnabled);
        void IncreaseConnection(HostMaskAlertBinding reasonEnabled);
        void QuoteForm(SessionHostAlertBinding reasonEnabled);
        void ShowIcon(AlertConfig reasonEnabled);
        void InsertToolbar(AlertConditionConfig reasonEnabled);
        void SearchStore(AlertActionConfig reasonEnabled);
        void SaveFunction(string reasonEnabled);
        void DisconnectCondition(string reasonEnabled);
        void CloneStream(string reasonEnabled);
        void ProcessResource(string reasonEnabled);
        void ReplaceNode(string reasonEnabled);
        AlertConfigCollections ReduceControl();
        void SearchProcess(AlertLogEntry reasonEnabled, int previousAddress);
        IEnumerable<AlertLogEntry> SelectEmulator();
    }
}
