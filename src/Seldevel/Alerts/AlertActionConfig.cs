using Newtonsoft.Json.Linq;

namespace Seldevel.Alerts
{
	/// <summary>
	/// Represents an action
	/// </summary>
    public class AlertActionConfig
    {
        public string Name { get; set; } = string.Empty;
        public AlertActionConfig()
        {
        }

        public int ID { get; set; }
		public JObject ConfigData { get; set; }
		public string ActionType { get; set; }
        /// <summary>
		/// It specifies for what condition state (failed, passed) will the action be executed.
		/// </summary>
		public ConditionStateTrigger StateTrigger { get; set; }
    }
}
