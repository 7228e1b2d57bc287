/*
 * Groups one alert with its condition and actions so they are saved together, as
 * PaneTable.SaveAlertConfigs and AlertConfigCollections.UpsertComponentConfigBundle do.
 */
using System.Collections.Generic;

namespace Seldevel.Alerts
{
    public class AlertComponentConfigBundle
    {
        public List<AlertActionConfig> ActionConfigs { get; set; } = new List<AlertActionConfig>();
        public AlertConfig AlertConfig { get; set; }
        public AlertConditionConfig ConditionConfig { get; set; }
    }
}
