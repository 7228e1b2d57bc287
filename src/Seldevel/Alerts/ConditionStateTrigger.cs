using System;
using System.Linq;
using Seldevel.Utils;

namespace Seldevel.Alerts
{
	public class AlertException : Exception
	{
		public AlertException(string message) : base(message)
		{
		}

		public AlertException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	/// <summary>
	/// When an action fires, by the condition state after a sample (see Alert). Stored by Value;
	/// an unknown stored value reads back as the first member.
	/// </summary>
	public class ConditionStateTrigger : Enumeration
	{
		public static readonly ConditionStateTrigger WhenAlertConditionsStart = new ConditionStateTrigger(1, nameof(WhenAlertConditionsStart));
		public static readonly ConditionStateTrigger WhenAlertConditionsEnd = new ConditionStateTrigger(2, nameof(WhenAlertConditionsEnd));
		public static readonly ConditionStateTrigger EachTimeAlertConditionsFail = new ConditionStateTrigger(3, nameof(EachTimeAlertConditionsFail));
		public static readonly ConditionStateTrigger EachTimeAlertConditionsPass = new ConditionStateTrigger(4, nameof(EachTimeAlertConditionsPass));
		public static readonly ConditionStateTrigger AlwaysNotifyAction = new ConditionStateTrigger(5, nameof(AlwaysNotifyAction));

		public ConditionStateTrigger(int value, string name) : base(value, name)
		{
		}

		public static ConditionStateTrigger[] Triggers()
		{
			return GetAll<ConditionStateTrigger>().ToArray();
		}
	}

	/// <summary>
	/// Condition type IDs the e-mail data source tests for.
	/// </summary>
	public static class ConditionTriggerTypeNames
	{
		// No registered condition has this type ID, so the time-range branch is never taken.
		public const string LostConnections = "LostConnections";
	}
}
