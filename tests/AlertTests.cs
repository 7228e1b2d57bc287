using System.Linq;
using Seldevel.Alerts;
using Seldevel.Utils;
using Xunit;

namespace Engine.Tests
{
	public class AlertTests
	{
		[Fact]
		public void StoredTriggerReadsBackByValueAndUnknownGivesFirst()
		{
			// The alert store keeps an action's trigger as its Value and reads it back through
			// Enumeration.FromValueOrFirst.
			foreach (var trigger in ConditionStateTrigger.Triggers())
			{
				Assert.Same(trigger, Enumeration.FromValueOrFirst<ConditionStateTrigger>(trigger.Value));
			}
			Assert.Equal(5, ConditionStateTrigger.Triggers().Select(t => t.Value).Distinct().Count());
			Assert.Same(ConditionStateTrigger.WhenAlertConditionsStart, Enumeration.FromValueOrFirst<ConditionStateTrigger>(0));
		}
	}
}
