/*
 * Describes an alert by ID, linking one condition through ConditionID and its actions through a
 * list of action IDs.
 */
using System.Collections.Generic;

namespace Seldevel.Alerts
{
    public class AlertConfig
    {
        public string Name { get; set; } = string.Empty;
        public List<int> ActionIDs { get; set; } = new List<int>();
        public AlertConfig()
        {
        }
        public int ID { get; set; }
        public int ConditionID { get; set; }
    }
}
