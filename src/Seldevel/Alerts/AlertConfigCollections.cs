/*
 * In-memory store of alert, condition, action and binding configs. The lists can be changed but
 * not replaced. UpsertComponentConfigBundle merges one bundle into the store by ID.
 */
using System.Collections.Generic;
using System.Linq;

namespace Seldevel.Alerts
{
    public class AlertConfigCollections
    {
        public AlertConfigCollections()
        {
        }
        public List<HostMaskAlertBinding> HostMaskAlertBindings { get; private set; } = new List<HostMaskAlertBinding>();
        public List<SessionHostAlertBinding> SessionHostAlertBindings { get; private set; } = new List<SessionHostAlertBinding>();
        public List<AlertConfig> AlertConfigs { get; private set; } = new List<AlertConfig>();
        public List<AlertConditionConfig> ConditionConfigs { get; private set; } = new List<AlertConditionConfig>();
        public List<AlertActionConfig> ActionsConfigs { get; private set; } = new List<AlertActionConfig>();


        public void UpsertComponentConfigBundle(AlertComponentConfigBundle configBundle)
        {
            // The bundle's AlertConfig and ConditionConfig must be set. The alert replaces the
            // first stored entry with its ID at that same position, so list order is kept.
            var alertConfig = AlertConfigs.FirstOrDefault(a => a.ID == configBundle.AlertConfig.ID);
            if (alertConfig != null)
            {
                var conIndex = AlertConfigs.IndexOf(alertConfig);
                AlertConfigs.RemoveAt(conIndex);
                AlertConfigs.Insert(conIndex, configBundle.AlertConfig);
            }
            else
                AlertConfigs.Add(configBundle.AlertConfig);
            ConditionConfigs.RemoveAll(a => a.ID == configBundle.ConditionConfig.ID);
            // Stored actions whose ID appears in the bundle are dropped and the bundle's actions
            // are appended; other actions stay. For example, a store holding 1 and 2 plus a bundle
            // holding 2 and 3 gives 1, the new 2, then 3.
            ActionsConfigs.RemoveAll(a => configBundle.ActionConfigs.Any(c => c.ID == a.ID));
            ConditionConfigs.Add(configBundle.ConditionConfig);
            ActionsConfigs.AddRange(configBundle.ActionConfigs);
        }
    }
}
