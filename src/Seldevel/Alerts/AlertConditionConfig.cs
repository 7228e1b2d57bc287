/*
 * Describes an alert condition by ID, with its type name and JSON settings;
 * EmailAlertTemplateDataSource reads SecondsToExamine from those settings.
 */
using Newtonsoft.Json.Linq;

namespace Seldevel.Alerts
{
    public class AlertConditionConfig
    {
        public string Name { get; set; } = string.Empty;
        public AlertConditionConfig()
        {
        }
        public int ID { get; set; }
        public JObject ConfigData { get; set; }
        public string ConditionType { get; set; }
    }
}
