/*
 * Builds one display model for every alert log entry, labelling each with the display name of the
 * collector's target host for that entry's session. A collector is looked up through the ping
 * server by session ID; if there is none, the session is loaded and looked up again. Lookups are
 * cached per session for the constructor's run. The list is filled once, at construction.
 */
using System.Collections.Generic;
using Seldevel.Model;
using Seldevel.Controller;
using Seldevel.Alerts;

namespace CoreLib
{
	public class EmulatorEditor : ProcessConverter
	{
		private readonly IList<AlertLogEntryModel> _logEntries = new List<AlertLogEntryModel>();

		public EmulatorEditor(IAlertSystem alertSystem, IPingServer ctrlr)
		{
			IEnumerable<AlertLogEntry> entries = alertSystem.GetAlertLogEntries();
			Dictionary<string, ICollector> collectors = new Dictionary<string, ICollector>();

			foreach (var entry in entries)
			{
				ICollector collector;

				// prevent hitting disk over and over
				if (collectors.ContainsKey(entry.SessionID))
				{
					collector = collectors[entry.SessionID];
				}
				else
				{
					string collectorID = ctrlr.GetCollectorIDBySessionID(entry.SessionID);

					collector = ctrlr.GetCollectorByID(collectorID);

					if (collector == null)
					{
						string newID = ctrlr.LoadSession(entry.SessionID);
						collector = ctrlr.GetCollectorByID(newID);
					}

					// A null collector is cached as well, so a session that still has no collector
					// after loading is not loaded again for later entries.
					collectors.Add(entry.SessionID, collector);
				}

				// A missing collector or target host falls back to "Unknown".
				var entryUI = new AlertLogEntryModel(entry, collector?.TargetHost?.FullDisplayName ?? "Unknown");

				_logEntries.Add(entryUI);
			}
		}

		public IEnumerable<AlertLogEntryModel> LogEntries => _logEntries;
	}
}
