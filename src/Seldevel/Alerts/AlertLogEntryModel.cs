/*
 * Wraps an alert log entry for display. Its description, condition state and timestamp are read
 * from the entry on each access, and the host name is supplied by the caller.
 */
using System;

namespace Seldevel.Alerts
{
	public class AlertLogEntryModel
	{
		private readonly Alerts.AlertLogEntry _entry;
		public AlertLogEntryModel(Alerts.AlertLogEntry entry, string hostName)
		{
			_entry = entry;
			HostName = hostName;
		}

		public string Description => _entry.ActionDesc;

		public ConditionTriggeredState ConditionState => _entry.ConditionState;

		public DateTime Timestamp => _entry.Timestamp;

		public string HostName { get; }

	}
}
