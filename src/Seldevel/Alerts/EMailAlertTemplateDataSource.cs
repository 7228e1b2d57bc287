/*
 * Builds the history section of an alert email, as HTML or plain text, from the alert's collector.
 * Create copies the shared template values from a base AlertTemplateDataSource and turns HTML on.
 * Reading HistoryData then calls BuildDataSource, which takes the collector's newest sample as the
 * route and fetches recent trace records under a lock. BuildTracesForDisplay turns each trace into
 * a row of per-hop latencies lined up with that route, and the HTML helpers or the text routine
 * write route tables and trace rows into one StringBuilder. A RouteChangedCondition on the alert
 * adds the previous route.
 */
using System.Collections.Generic;
using System.Linq;
using CoreLib;
using Seldevel.Model;
using Seldevel.Controller;
using System.Text;
using Seldevel.Alerts.Conditions;
using System;
using System.Globalization;
using static Utils.ActivitySelectionType;

namespace Seldevel.Alerts
{
	public class EmailAlertTemplateDataSource : AlertTemplateDataSource
	{
		/// <summary>
		/// One output row: a trace time plus one latency string per hop of the newest route, in
		/// that route's order. It renders itself as padded text or as an HTML row, and it supplies
		/// the matching header.
		/// </summary>
		private class TraceForDisplay
		{
			public TraceForDisplay(DateTime timeStamp)
			{
				TimeStamp = timeStamp;
				LatencyValues = new List<string>();
			}
			public DateTime TimeStamp { get; }
			public List<string> LatencyValues { get; }
			public string ToPrintString()
			{
				StringBuilder buf = new StringBuilder();
				// Times are shown in local time with invariant culture and padded to 21 characters
				// so they line up under the TimeStamp heading. Each latency takes 4 characters, so
				// a 4-character value runs into the next column with no gap.
				buf.Append(TimeStamp.ToLocalTime().ToString(CultureInfo.InvariantCulture).PadRight(21, ' '));
				foreach (var latency in LatencyValues)
				{
					buf.Append(latency.PadRight(4, ' '));
				}
				return buf.ToString();
			}

			public string ToHtml()
			{
				StringBuilder buf = new StringBuilder();
				buf.AppendLine("<tr>");
				buf.AppendLine("<td>" + TimeStamp.ToLocalTime().ToString(CultureInfo.InvariantCulture) + "</td>");
				foreach (var latency in LatencyValues)
				{
					buf.AppendLine("<td>" + latency + "</td>");
				}
				buf.AppendLine("</tr>");
				return buf.ToString();
			}

			/// <summary>
			/// Hop columns are numbered from 1 up to this row's value count, so a row with three
			/// latencies gets TimeStamp followed by 1, 2 and 3.
			/// </summary>
			public string TracesTextHeader()
			{
				StringBuilder buf = new StringBuilder();
				buf.Append("TimeStamp".PadRight(21, ' '));
				for (int i = 1; i <= LatencyValues.Count; i++)
				{
					buf.Append(i.ToString().PadRight(4, ' '));
				}
				return buf.ToString();
			}

			public string TracesHtmlHeader()
			{
				StringBuilder buf = new StringBuilder();
				buf.AppendLine("<tr>");
				buf.Append("<th>Time Stamp</th>");
				for (int i = 1; i <= LatencyValues.Count; i++)
				{
					buf.Append(string.Format("<th>Latency at hop #{0} </th>", i));
				}
				buf.AppendLine("</tr>");
				return buf.ToString();
			}
		}

		/// <summary>
		/// SecondsToExamine is parsed as a float with the current culture and rounded to whole
		/// seconds, so "90.4" gives 90. Without that key the window stays at 3600 seconds.
		/// ConfigData must not be null.
		/// </summary>
		public EmailAlertTemplateDataSource(AlertConditionConfig alertConditionConfig)
		{
			AlertConditionType = alertConditionConfig.ConditionType;

			int quantity = 3600;
			if (alertConditionConfig.ConfigData["SecondsToExamine"] != null)
				quantity = Convert.ToInt32(float.Parse(alertConditionConfig.ConfigData["SecondsToExamine"].ToString()));

			AlertConditionQuantity = quantity;
		}

		public bool IsHtml { get; set; }
		public string AlertConditionType { get; }
		public int AlertConditionQuantity { get; }
		/// <summary>
		/// This property hides the base HistoryData. Code holding the object as an
		/// AlertTemplateDataSource reads the base's stored string, not this generated text, which
		/// is rebuilt from the collector on every read.
		/// </summary>
		public string HistoryData
		{
			get
			{
				if (IsHtml)
					return HtmlHistoryData();
				return TextHistoryData();
			}
		}

		/// <summary>
		/// defaultSource.Collector must be set, since AgentName reads it. A positive HubSentinelID
		/// gives the sentinel's name and anything else gives "Hub". The base HistoryData and
		/// ConditionFailedCount are not copied.
		/// </summary>
		public static EmailAlertTemplateDataSource Create(AlertTemplateDataSource defaultSource, AlertConditionConfig alertConditionConfig)
		{
			return new EmailAlertTemplateDataSource(alertConditionConfig) { 
				AlertAction = defaultSource.AlertAction,
				Collector = defaultSource.Collector,
				Host = defaultSource.Host,
				AlertName = defaultSource.AlertName,
				IsHtml = true,
				AgentName = defaultSource.Collector.HubSentinelID > 0 ? defaultSource.Collector.GetSentinelName() : "Hub"
			};
		}

		/// <summary>
		/// Sections are written in order: styles, logo, route tables, trace table. AlertAction and
		/// its Alert must be set, and a previous route is shown only when the condition is a
		/// RouteChangedCondition.
		/// </summary>
		private string HtmlHistoryData()
		{
			StringBuilder buffer = new StringBuilder();
			var dataSource = BuildDataSource();

			var routeChangedCondition = (this.AlertAction.Alert.Condition as RouteChangedCondition);
			if (routeChangedCondition != null)
				dataSource.PreviousRoute = routeChangedCondition.PreviousRoute;

			AddHtmlTableStyles(ref buffer);
			AddHtmlHeader(ref buffer);
			AddHtmlRouteTable(ref buffer, dataSource);
			AddHtmlTraceData(ref buffer, dataSource);

			return buffer.ToString();
		}

		/// <summary>
		/// The layout is two blank lines, then the newest route as one line per hop (hop number
		/// padded to 4, IP to 16, then host name). Next comes the previous route for a
		/// route-changed alert, then the trace rows.
		/// </summary>
		private string TextHistoryData()
		{
			StringBuilder buffer = new StringBuilder();
			var dataSource = BuildDataSource();
			var routeChangedCondition = (this.AlertAction.Alert.Condition as RouteChangedCondition);

			var tracesForDisplay = dataSource.TracesForDisplay;
			buffer.AppendLine();
			buffer.AppendLine();
			buffer.AppendLine($"Last Sample:");

			if (dataSource.RouteHosts != null)
			{
				foreach (var host in dataSource.RouteHosts)
				{
					buffer.Append(host.Key.ToString().PadRight(4, ' ')); ;
					buffer.Append(host.Value.IPAddress.ToString().PadRight(16, ' '));
					buffer.AppendLine(host.Value.HostName);
				}
			}

			if (routeChangedCondition != null)
			{
				buffer.AppendLine($"Previous History:");

				if (routeChangedCondition.PreviousRoute != null)
				{
					dataSource.PreviousRoute = routeChangedCondition.PreviousRoute;
					foreach (var host in dataSource.PreviousRoute.Hosts)
					{
						buffer.Append(host.Key.ToString().PadRight(4, ' ')); ;
						buffer.Append(host.Value.IPAddress.ToString().PadRight(16, ' '));
						buffer.AppendLine(host.Value.HostName);
					}
				}
				else
				{
					buffer.AppendLine($"No History Available");
				}
			}

			if (tracesForDisplay.Count > 0)
			{
				buffer.AppendLine();
				buffer.AppendLine(tracesForDisplay.First().TracesTextHeader());

				// Only rows within one hour of the last row in list order are printed; if the last
				// is 10:30, rows before 9:30 are skipped. The HTML table applies no such filter.
				var last = tracesForDisplay.Last().TimeStamp;
				var anHourAgo = last.AddHours(-1);

				foreach (var traceDisplay in tracesForDisplay)
				{
					if (traceDisplay.TimeStamp < anHourAgo)
						continue;

					buffer.AppendLine(traceDisplay.ToPrintString());
				}
			}

			return buffer.ToString();
		}

		/// <summary>
		/// A null collector gives null, which BuildTracesForDisplay treats as no traces. ToArray
		/// runs inside the lock so the result is fully read before collector.Entities is released.
		/// </summary>
		private IEnumerable<ComponentTree> GetTraceDataFromCollector(Collector collector)
		{
			if (collector == null)
				return null;
			lock (collector.Entities)
			{
				if (this.AlertConditionType.Equals(ConditionTriggerTypeNames.LostConnections))
				{
					// For LostConnections the query is a tick range ending now; with 3600 seconds
					// at 12:00 UTC it covers 11:00 to 12:00, with the fixed argument 500000. Other
					// condition types pass the seconds count directly.
					var now = DateTime.UtcNow;
					var criteria = new FocusRange()
					{
						Start = now.AddSeconds(AlertConditionQuantity * -1).Ticks,
						End = now.Ticks
					};
					return collector.DisconnectQueue(criteria, 500000).ToArray();
				}
				return collector.DisconnectQueue(AlertConditionQuantity).ToArray();
			}
		}
		/// <summary>
		/// The header comes from the first row. That matches every row because each row has one
		/// value per route host.
		/// </summary>
		private static void AddHtmlTraceData(ref StringBuilder buffer, HistoryDataSet dataSource)
		{
			if (dataSource.TracesForDisplay == null || dataSource.TracesForDisplay.Count == 0)
				return;

			buffer.AppendLine("<p style=\"font-size: 1.5em; font-weight: 900; color: #285F87;\">Previous Traces: </p>");
			buffer.AppendLine("<table>");
			buffer.AppendLine(dataSource.TracesForDisplay.First().TracesHtmlHeader());
			foreach (var traceDisplay in dataSource.TracesForDisplay)
			{
				buffer.AppendLine(traceDisplay.ToHtml());
			}
			buffer.AppendLine("</table>");
		}

		/// <summary>
		/// Each of the two tables is written only when its data is present. Host names are
		/// HTML-encoded, while IP addresses go through SearchStore.
		/// </summary>
		private static void AddHtmlRouteTable(ref StringBuilder buffer, HistoryDataSet dataSource)
		{
			if (dataSource.RouteHosts != null)
			{
				buffer.AppendLine("<p style=\"font-size: 1.5em; font-weight: 900; color: #285F87;\">Last Sample: </p>");
				buffer.AppendLine("<table>");
				buffer.AppendLine("<tr>");
				buffer.AppendLine("<th align=\"left\" width=\"20\" style=\"padding: 5px; border: 1px solid black;border-collapse: collapse;\">#</th>" +
					"<th align=\"left\" width=\"512\" style=\"padding: 5px; border: 1px solid black;border-collapse: collapse;\">IP Address</th > " +
					"<th align=\"left\" width=\"512\" style=\"padding: 5px; border: 1px solid black;border-collapse: collapse;\">Host Name</th > ");
				buffer.AppendLine("</tr>");

				// Rows come from the newest sample's hosts, which are the same collection
				// BuildDataSource stored in RouteHosts.
				foreach (var host in dataSource.LastSample.RegisterCommand.Hosts)
				{
					buffer.AppendLine(string.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td ></tr>", host.Key, host.Value.IPAddress.SearchStore(), System.Net.WebUtility.HtmlEncode(host.Value.PreferredName)));
				}
				buffer.AppendLine("</table>");
			}
			if (dataSource.PreviousRoute != null)
			{
				buffer.AppendLine("<p style=\"font-size: 1.5em; font-weight: 900; color: #285F87;\">Previous Route: </p>");
				buffer.AppendLine("<table>");
				buffer.AppendLine("<tr>");
				buffer.AppendLine("<th align=\"left\" width=\"20\" style=\"padding: 5px; border: 1px solid black;border-collapse: collapse;\">#</th>" +
					"<th align=\"left\" width=\"512\" style=\"padding: 5px; border: 1px solid black;border-collapse: collapse;\">IP Address</th > " +
					"<th align=\"left\" width=\"512\" style=\"padding: 5px; border: 1px solid black;border-collapse: collapse;\">Host Name</th > ");
				buffer.AppendLine("</tr>");

				foreach (var host in dataSource.PreviousRoute.Hosts)
				{
					buffer.AppendLine(string.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td ></tr>", host.Key, host.Value.IPAddress.SearchStore(), System.Net.WebUtility.HtmlEncode(host.Value.PreferredName)));
				}
				buffer.AppendLine("</table>");
			}
		}

		/// <summary>
		/// The logo is referenced by content ID, so it appears only if the mail carries an inline
		/// attachment with that ID.
		/// </summary>
		private static void AddHtmlHeader(ref StringBuilder buffer)
		{
			buffer.AppendLine("<p><img src=\"cid:ReplacedByHubAppLogo\" width=\"96\" height=\"96\" /> </p>");
		}

		private static void AddHtmlTableStyles(ref StringBuilder buffer)
		{
			buffer.AppendLine("<style type = 'text/css' > ");
			buffer.AppendLine("table { border-collapse: collapse; border: 1px solid #c1bbbb; background-color: #ffffff; width: 100%; }");
			buffer.AppendLine("th { background-color: #acafce; color: white; }");
			buffer.AppendLine("th, td { padding: 5px; border: 1px #c1bbbb; border-collapse: collapse; }");
			buffer.AppendLine("</style >");
		}

		/// <summary>
		/// Columns follow the newest route, not each trace's own route. If that route has three
		/// hosts and a trace reached only the first two, the row reads value, value, "--".
		/// </summary>
		private List<TraceForDisplay> BuildTracesForDisplay(RouteHosts routeHosts, IEnumerable<ComponentTree> rawTraces)
		{
			var retVal = new List<TraceForDisplay>();
			if (rawTraces == null)
				rawTraces = new ComponentTree[] { };
			foreach (var trace in rawTraces)
			{
				var traceDisplay = new TraceForDisplay(trace.TraceDatime);
				foreach (var host in routeHosts)
				{
					var hop = trace.RegisterCommand.Hosts.FirstOrDefault(s => host.Value.QuoteForm(s.Value));
					var latencyVal = "--";
					// A default pair means no hop in this trace matched the route host.
					if (!hop.Equals(new KeyValuePair<ushort, Host>()))
					{
						// A negative latency is shown as N/A. Other values are rounded with
						// Math.Round's default to-even rule, so 12.5 gives 12 and 13.5 gives 14.
						latencyVal = trace.HostLatencies[hop.Key] < 0 ? "N/A" : Math.Round(trace.HostLatencies[hop.Key], 0).ToString(CultureInfo.InvariantCulture);
					}
					traceDisplay.LatencyValues.Add(latencyVal);
				}
				retVal.Add(traceDisplay);
			}
			return retVal;
		}

		/// <summary>
		/// Gathers everything the renderers need. PreviousRoute is left empty by BuildDataSource
		/// and filled by the caller for route-changed alerts.
		/// </summary>
		private struct HistoryDataSet
		{
			public RegistryTree PreviousRoute;
			public Collector Collector;
			public ComponentTree LastSample;
			public RouteHosts RouteHosts;
			public List<TraceForDisplay> TracesForDisplay;
		}
		/// <summary>
		/// If Collector is not a Collector, every field but TracesForDisplay is null and
		/// TracesForDisplay is empty.
		/// </summary>
		private HistoryDataSet BuildDataSource()
		{
			var collector = Collector as Collector;
			// Reverse().FirstOrDefault() picks the last element of QuoteVector, or null when it is
			// empty or there is no collector. That sample's hosts become the route every trace is
			// matched against.
			var lastSample = collector?.Entities.SampleSets.QuoteVector.AsEnumerable().Reverse().FirstOrDefault();
			var routeHosts = lastSample?.RegisterCommand.Hosts;
			var rawTraces = GetTraceDataFromCollector(collector);
			return new HistoryDataSet
			{
				Collector = collector,
				LastSample = lastSample,
				RouteHosts = routeHosts,
				TracesForDisplay = BuildTracesForDisplay(routeHosts, rawTraces)
			};
		}
	}
}
