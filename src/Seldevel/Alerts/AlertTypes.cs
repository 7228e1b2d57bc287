using System;
using System.Linq;
using Seldevel.Utils;

namespace Seldevel.Alerts
{
	/// <summary>
	/// A registered action type: AlertSystem builds actions of it by ID.
	/// </summary>
	public class AlertActionType
	{
		public string ID { get; set; }
		public string Name { get; set; }
		public Func<AlertAction> Constructor { get; set; }
	}

	/// <summary>
	/// A registered condition type: AlertSystem builds conditions of it by ID.
	/// </summary>
	public class AlertConditionType
	{
		public string ID { get; set; }
		public string Name { get; set; }
		public Func<AlertCondition> Constructor { get; set; }
	}
}
