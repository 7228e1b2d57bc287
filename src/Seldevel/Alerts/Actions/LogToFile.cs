/*
 * Implements alert actions that share the AlertAction lifecycle: PerformStart and PerformStop
 * bracket their use, PerformAction runs each time the alert fires, and PerformTestAlert runs a
 * single trial. LogToFile appends templated lines for traces and holds back triggers that arrive
 * before their trace completes. ModifySummary moves the host into or out of a named summary, and
 * PlaySound hands a file name to a callback the host supplies. RouteAdjustment switches the
 * collector between full and cut routes and leaves a comment. SaveImage renders timegraph and
 * tracegraph views into a PNG file.
 */
using MetaUI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NGraphics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Utils;
using Seldevel.Alerts.Actions;
using Seldevel.Alerts.Conditions;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;
using CoreLib;

namespace Seldevel.Alerts.Actions
{
	public class LogToFile : AlertAction
	{
		/// <summary>
		/// One hop of the traced route, as exposed to the Route loop of the entry template.
		/// </summary>
		private class RouteHost
		{
			public RouteHost() { }

			public int Hop { get; set; }
			public string IPAddress { get; set; }
			public string Hostname { get; set; }
		}

		/// <summary>
		/// Extends the default template fields with the per-trace values that EntryTemplate
		/// references: Route, HopLatencies, RouteChanged and TraceStarted.
		/// </summary>
		private class LogTemplateDataSource : AlertTemplateDataSource
		{
			public List<RouteHost> Route { get; } = new List<RouteHost>();
			public List<string> HopLatencies { get; } = new List<string>();
			public LogTemplateDataSource() { }

			public bool RouteChanged { get; set; }
			public DateTime TraceStarted { get; set; }
		}

		/// <summary>
		/// Trace dates whose alert fired before the trace completed. Every access locks the list
		/// itself because both PerformAction and the trace-complete handler change it.
		/// </summary>
		private List<DateTime> _triggeredSampleSets = new List<DateTime>();
		/// <summary>
		/// This event is never set in this code, so WaitOne only acts as a timed pause between
		/// write retries.
		/// </summary>
		private ManualResetEvent waitEvent = new ManualResetEvent(false);
		/// <summary>
		/// Route ID of the last logged sample set. Starting at -1 makes the first entry print the
		/// route, unless a route ID itself equals -1.
		/// </summary>
		private long lastRouteID = -1;

		public LogToFile() { }

		public override string TypeID => "LogToFile";

		public override string TypeName => "LogToFile";

		[Setting]
		public string LogFile
		{
			get;
			set;
		}

		/// <summary>
		/// The route block renders only when RouteChanged is true. Each entry then ends with the
		/// time and one comma-separated latency per hop.
		/// </summary>
		[Setting("{{#if RouteChanged}}\n\t{{#each Route}}\n\t{{Hop}}\t{{IPAddress}}\t{{Hostname}}{{/each}}\n\n{{/if}}{{Now}},\t{{#each HopLatencies}}{{this}},\t{{/each}}")]
		public string EntryTemplate
		{
			get;
			set;
		}

		[Setting("{{Host.PreferredName}}")]
		public string DefaultLogFileName
		{
			get;
			set;
		}

		protected override void PerformStart()
		{
			Collector.TraceCompleteEvent += HardCollector_TraceCompleteEvent;
		}

		protected override void PerformStop()
		{
			Collector.TraceCompleteEvent -= HardCollector_TraceCompleteEvent;
		}

		private string GetTemplatedFilePath(AlertTemplateDataSource dataSource)
		{
			// Renders the LogFile template and makes the result a safe file name. It then creates
			// the containing folder so the later append cannot fail on a missing directory;
			// CreateDirectory does nothing when the folder already exists.
			string childPath = RenderTemplateFilePath(LogFile, dataSource, FilePathType.LogFile).GetSafeFilename(null, true);
			string path = childPath;
			string directoryName = Path.GetDirectoryName(path);
			Directory.CreateDirectory(directoryName);
			return path;
		}

		private IEnumerable<string> GetTemplatedEntryLines(LogTemplateDataSource dataSource)
		{
			var entryLine = RenderTemplate(EntryTemplate, dataSource, null, false);
			// Splitting on each character separately turns a CRLF into two breaks. For example,
			// "a\r\nb" yields "a", "" and "b", which adds a blank line.
			return entryLine.Split(new[] { '\n', '\r' });
		}

		private void AddTraceDataToTemplateSource(LogTemplateDataSource dataSource, ComponentTree sampleSet)
		{
			dataSource.TraceStarted = sampleSet.TraceDatime;
			foreach (var hop in sampleSet.RegisterCommand.Hosts)
			{
				// A hop whose address is IPAddress.None gets the Strings.Time label instead of
				// address text.
				dataSource.Route.Add(
					new RouteHost
					{
						Hop = hop.Key,
						Hostname = hop.Value.PreferredName,
						IPAddress = (hop.Value.IPAddress.Equals(IPAddress.None)
										 ? Strings.Time
										 : hop.Value.IPAddress.ToString())
					}
					);
			}
			foreach (var hopLatency in sampleSet.HostLatencies)
			{
				// Non-negative latencies are rounded to two places and formatted in the current
				// culture, so 12.3456 becomes 12.35. A negative value becomes Strings.LoRwss when
				// LatencyStatCalculator.IncreaseConnection accepts it, and otherwise an empty cell
				// that still keeps its column.
				if (hopLatency.Value >= 0)
					dataSource.HopLatencies.Add(Math.Round(hopLatency.Value, 2).ToString());
				else
				{
					if (LatencyStatCalculator.IncreaseConnection(hopLatency.Value))
						dataSource.HopLatencies.Add(Strings.LoRwss);
					else
						dataSource.HopLatencies.Add("");
				}
			}
		}

		private LogTemplateDataSource CreateLogTemplateDataSource(ComponentTree sampleSet)
		{
			// The default data source is a base-class instance, so its fields are copied into the
			// subclass. Without a sample set, Route and HopLatencies stay empty and only the
			// common fields render.
			var template = CreateDefaultTemplateDataSource();
			var retVal = new LogTemplateDataSource
			{
				AlertAction = template.AlertAction,
				Collector = template.Collector,
				Host = template.Host,
				AlertName = template.AlertName,
			};
			if (sampleSet != null)
			{
				AddTraceDataToTemplateSource(retVal, sampleSet);
			}
			return retVal;
		}

		public override string PerformTestAlert()
		{
			var retVal = new JObject();
			var ee = Collector;
			// This throw sits outside the try, so a missing collector reaches the caller instead
			// of filling the JSON error field.
			if (ee == null)
				throw new Exception(Strings.SoftTracesCurrentlyNotSupported);
			var sampleSet
				= ee.Entities.SampleSets.Values.Reverse().FirstOrDefault(t => t.IsComplete);
			var dataSource = CreateLogTemplateDataSource(sampleSet);
			// Forced to true so that the test entry shows the route block.
			dataSource.RouteChanged = true;
			try
			{
				string filePath = GetTemplatedFilePath(dataSource);
				var entryLines = GetTemplatedEntryLines(dataSource);
				retVal[JsonConstants.Filepath] = filePath;
				retVal[JsonConstants.Line] = string.Join(Environment.NewLine, entryLines);
				var tempLines = new List<string>(entryLines);
				// A marker line precedes the test entries in the file, while the returned Line
				// field holds only the rendered entry.
				tempLines.Insert(0, Strings.ThisIsATestLogEntry);
				File.AppendAllLines(filePath, tempLines, System.Text.Encoding.UTF8);
			}
			catch (Exception exc)
			{
				retVal[JsonConstants.Error] = exc.Message;
			}
			return retVal.ToString();
		}

		public override void PerformAction(XmlFileLoader state, bool didChange, ITraceEventArgs traceEventArgs)
		{
			// A completed trace is logged at once; otherwise its date is queued for
			// HardCollector_TraceCompleteEvent. Removing before adding keeps each date in the list
			// only once, however often the alert fires for it.
			if (traceEventArgs.TraceComplete)
			{
				WriteLogEntry(traceEventArgs);
			}
			else
			{
				lock (_triggeredSampleSets)
				{
					bool wasRemoved = _triggeredSampleSets.Remove(traceEventArgs.TraceDate);
					_triggeredSampleSets.Add(traceEventArgs.TraceDate);
				}
			}
			// The reported path comes from the default data source, without trace values, and this
			// call also creates its folder.
			LastPerformResultDescription = string.Format(Strings.GenerationCompletedForFilePath0, GetTemplatedFilePath(CreateDefaultTemplateDataSource()));
		}

		private void HardCollector_TraceCompleteEvent(ITraceEventArgs traceEventArgs)
		{
			lock (_triggeredSampleSets)
			{
				// Only dates queued by PerformAction are logged, and removing them here means this
				// path logs a trace at most once. The file write then happens outside the lock.
				bool wasRemoved = _triggeredSampleSets.Remove(traceEventArgs.TraceDate);
				if (!wasRemoved)
				{
					return;
				}
			}
			WriteLogEntry(traceEventArgs);
		}

		private void WriteLogEntry(ITraceEventArgs traceEventArgs)
		{
			var ee = Collector;
			// Searches from the end for the sample set of this trace date. If none matches, the
			// entry renders without trace data and RouteChanged stays false.
			var sampleSet = ee.Entities.SampleSets.Values.Reverse().FirstOrDefault(t =>
				t.TraceDatime.Equals(traceEventArgs.TraceDate));
			var dataSource = CreateLogTemplateDataSource(sampleSet);
			if (sampleSet != null)
			{
				// RouteChanged compares against the previously logged route, so the route block
				// appears only when the route ID differs between logged traces.
				dataSource.RouteChanged = sampleSet.RegisterCommand.RouteID != lastRouteID;
				lastRouteID = sampleSet.RegisterCommand.RouteID;
			}
			string filePath = GetTemplatedFilePath(dataSource);
			var entryLines = GetTemplatedEntryLines(dataSource);
			Exception exc = null;
			var success = false;
			// Makes up to three attempts with a pause of about 15 ms after each failure, including
			// the last. If all attempts fail, the last exception goes to TriggerContextException
			// rather than being thrown.
			for (var ii = 0; ii < 3; ii++)
			{
				try
				{
					File.AppendAllLines(filePath, entryLines, System.Text.Encoding.UTF8);
					success = true;
				}
				catch (Exception ex)
				{
					exc = ex;
					waitEvent.WaitOne(15);
					continue;
				}
				break;
			}
			if (!success && exc != null)
			{
				TriggerContextException(exc);
			}
		}
	}

	/// <summary>
	/// Marks expected setting errors, such as an empty or unknown summary ID. Its message becomes
	/// the result description instead of being reported as an exception.
	/// </summary>
	public class ModifySummaryException : Exception
	{
		public ModifySummaryException()
		{
		}

		public ModifySummaryException(string message)
			: base(message)
		{
		}

		public ModifySummaryException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	public class ModifySummary : AlertAction
	{
		public ModifySummary()
		{
		}

		public override string TypeID => "ModifySummary";

		public override string TypeName => "ModifySummary";

		[Setting("true")]
		public bool AddToSummary
		{
			get;
			set;
		}

		[Setting]
		public string SummaryID
		{
			get;
			set;
		}

		public override void PerformAction(XmlFileLoader state, bool didChange, ITraceEventArgs traceEventArgs)
		{
			string actionName;
			if (!AddToSummary)
			{
				actionName = Strings.Remove;
			}
			else
			{
				actionName = Strings.Add;
			}
			// actionName serves as the format string, with ToThisGroup and SummaryID as its
			// arguments.
			LastPerformResultDescription = String.Format(actionName,
				Strings.ToThisGroup, SummaryID);
			// A ModifySummaryException only replaces the description; any other exception goes to
			// TriggerContextException.
			try
			{
				DoAddOrRemove(Collector.CollectorID, Host.HostID);
			}
			catch (ModifySummaryException exc)
			{
				LastPerformResultDescription = exc.Message;
			}
			catch (Exception exc)
			{
				TriggerContextException(exc);
			}
		}

		private void DoAddOrRemove(string collectorID, int hostID)
		{
			if (String.IsNullOrEmpty(SummaryID))
			{
				throw new ModifySummaryException(Strings.InvalidGroupIDSpecified);
			}
			// A null result means no summary has this unique ID.
			var summary = PingServer.FindSummaryByUniqueID(SummaryID);
			if (summary == null)
			{
				throw new ModifySummaryException(String.Format(Strings._0NotFound1,
					SummaryID, Strings.RoutePerspective));
			}

			if (AddToSummary)
			{
				summary.AddHost(collectorID, hostID);
			}
			else
			{
				summary.RemoveHost(collectorID, hostID);
			}
		}

		public override string PerformTestAlert()
		{
			// Has no catch, so a test with a bad ID throws. A successful test really adds or
			// removes the host.
			DoAddOrRemove(Collector.CollectorID, Host.HostID);
			return null;
		}

		protected override void PerformStart()
		{
		}

		protected override void PerformStop()
		{
		}
	}

	public class PlaySound : AlertAction
	{
		public delegate void HandleSoundCallbackDelegate(string soundFilePath);

		public PlaySound()
		{
		}

		public override string TypeID => "PlaySound";

		public override string TypeName => "PlaySound";

		[Setting("buzzer.mp3")]
		public string SoundFile
		{
			get;
			set;
		}

		/// <summary>
		/// Must be assigned by the hosting code before Start, since PerformStart throws when it is
		/// null. It is checked again on every play because it can be cleared afterwards.
		/// </summary>
		[MetaSettingIgnore]
		public HandleSoundCallbackDelegate HandleSoundCallback
		{
			get;
			set;
		}

		private void CheckHandlerSet()
		{
			if (HandleSoundCallback == null)
			{
				throw new System.Exception(Strings.HandleSoundCallbackisnotsetForthisPlaySoundinstance);
			}
		}

		protected override void PerformStart()
		{
			CheckHandlerSet();
		}

		public override void PerformAction(XmlFileLoader state, bool didChange, ITraceEventArgs traceEventArgs)
		{
			LastPerformResultDescription = String.Format(Strings.PlayingSoundFile0, SoundFile);
			DoPlay();
		}

		private void DoPlay()
		{
			CheckHandlerSet();
			HandleSoundCallback(SoundFile);
		}

		public override string PerformTestAlert()
		{
			DoPlay();
			return null;
		}

		protected override void PerformStop()
		{
		}
	}

	public class RouteAdjustment : AlertAction
	{
		public RouteAdjustment()
		{
		}

		public override string TypeID => "RouteAdjustment";
		public override string TypeName => "RouteAdjustment";

		/// <summary>
		/// Picks the text for the automatic comment: the full-route text when TraceFullRoute is
		/// true, the cut-route text otherwise.
		/// </summary>
		private string CommentContent =>
			TraceFullRoute ? Strings.ViewingFullRouteFrom0 : Strings.ViewingCutRouteAt0;

		[Setting("true")]
		public bool TraceFullRoute
		{
			get;
			set;
		}

		public override void PerformAction(XmlFileLoader state, bool didChange, ITraceEventArgs traceEventArgs)
		{
			// The trace date is converted to UTC, the same kind the test path passes through
			// DateTime.UtcNow.
			ToggleTraceFinalHop(traceEventArgs.TraceDate.ToUniversalTime());
		}

		protected override void PerformStop()
		{
		}

		protected override void PerformStart()
		{
		}

		public override string PerformTestAlert()
		{
			ToggleTraceFinalHop(DateTime.UtcNow);
			return string.Empty;
		}

		private void ToggleTraceFinalHop(DateTime timestamp)
		{
			// The comment travels with the route setting into AdjustRoute, so each firing records
			// which route view it applied.
			var comment = new CommentToken(timestamp,
				string.Format(Strings.Auto0, CommentContent));
			Collector.AdjustRoute(TraceFullRoute, comment);
		}
	}

	public class SaveImage : AlertAction
	{
		public delegate IImageCanvas CreatePlatformCanvasDelegate(Size size);
		public delegate void PP2ExportPlatformInfoDelegate(out string machineInfo, out ExportPlatform platform, out string os, out string build);

		public SaveImage()
		{
		}

		public override string TypeID => "SaveImage";

		public override string TypeName => "SaveImage";

		[Setting]
		public string SaveFolder
		{
			get; set;
		}

		[Setting(1400)]
		public double ImageWidth { get; set; }


		[Setting(400)]
		public double TimegraphHeight { get; set; }


		[Setting(3600)]
		public double OfLast { get; set; }


		[Setting(true)]
		public bool IncludeTimegraph { get; set; }


		[Setting]
		public bool IncludeTracegraph { get; set; }

		/// <summary>
		/// Must be set by the hosting code before any image is rendered, because it is called
		/// without a null check.
		/// </summary>
		[MetaSettingIgnore]
		public CreatePlatformCanvasDelegate CreatePlatformCanvas { get; set; }

		[MetaSettingIgnore]
		public PP2ExportPlatformInfoDelegate PP2ExportPlatformInfo { get; set; }

		protected override void PerformStart()
		{
		}

		public override void PerformAction(XmlFileLoader state, bool didChange, ITraceEventArgs traceEventArgs)
		{
			SaveImageFile();
		}

		private string GetFilePath()
		{
			var collector = Collector;
			collector.GetTargetHost();
			const string baseId = "screenshot";
			string machine = collector.TargetHost.PreferredName;
			const string iOS = "72öÖ";
			var dateTime = DateTime.Now;
			// The file name joins the prefix, the host's preferred name, a fixed marker and the
			// local time in the sortable "u" format, then passes through GetSafeFilename.
			var childPath = string.Concat(baseId, machine, iOS, dateTime.ToString("u")).GetSafeFilename();
			var filepath = Path.Combine(SaveFolder, childPath);
			if (!Directory.Exists(SaveFolder))
			{
				var directory = Directory.CreateDirectory(SaveFolder);
			}
			return filepath;
		}

		public override string PerformTestAlert()
		{
			var retVal = new JObject();
			// This path is computed outside the try, so a failure here propagates. SaveImageFile
			// builds its own path from a fresh clock reading, so the reported path can differ from
			// the written one if the time text changes.
			var filepath = GetFilePath();
			retVal[JsonConstants.Filepath] = filepath;
			try
			{
				SaveImageFile();
			}
			catch (Exception exc)
			{
				retVal[JsonConstants.Error] = exc.Message;
			}
			return retVal.ToString();
		}

		protected override void PerformStop()
		{
		}

		public IImageCanvas GetScreenshot(TimeSpan ofLast, double sizeWidth, double sizeHeight, IPingServer pingServer, ILicenseService licenseService, ICollector collector, IHost host,
		bool includeTimegraph, bool includeTracegraph, string fileName)
		{
			// Blocks on the async server calls to obtain the stat definitions and the magneto flag
			// that the model setup needs.
			var statDefs = pingServer.GetAllHostStatDefs().GetAwaiter().GetResult();
			bool magnetoEnabled = pingServer.IsMagnetoEnabledAsync().GetAwaiter().GetResult();
			var pk = new StatDefList(statDefs);
			var lc = ConnectionDictionary.IncreaseConnection(LicenseScope.previousAddress, licenseService.GetCurrent().EffectiveMode, magnetoEnabled, null);
			lc.StatDefs = pk;
			var displaySettings = DisplaySettings.GetDefaults();

			// The scheduling delegate runs each action at once on the calling thread instead of
			// deferring it.
			var model = new MainModel(pingServer, licenseService, displaySettings, new GeneralSettings(), lc, (action, delay) => action());

			model.DisconnectCondition += ex => { TriggerContextException(ex); };

			model.GeneratePackage(collector, false);
			// The period returned by SplitAspect sets the timegraph's right edge and its newest
			// and oldest trace bounds, while ofLast sets the visible span.
			var fulcrum = model.SplitAspect();
			model.TimeGraphViewModel.DefaultFocusPeriod = ofLast;
			model.TimeGraphViewModel.FocusPeriod = ofLast;
			model.TimeGraphViewModel.TimeGraphPeriod = ofLast;
			model.TimeGraphViewModel.TimeGraphRightTime = fulcrum.End;

			model.TimeGraphViewModel.MostRecentTrace = fulcrum.End;
			model.TimeGraphViewModel.OldestTrace = fulcrum.Start;

			ProcessTrace glavm = null;
			ProcessViewModel tgvm = null;
			try
			{
				if (includeTimegraph)
				{
					glavm = model.SearchResource(host);
					// The width becomes the plot point count after truncation, so 1400.7 gives
					// 1400 points.
					glavm.PlotPointCount = (int)sizeWidth;
					glavm.DisableFunction(true);
				}
				if (includeTracegraph)
				{
					tgvm = model.TraceGraphViewModel;

					tgvm.DisposeWindow(fulcrum.End);
				}
				var renderer = new ImageServer(model, tgvm);
				IImageCanvas canvas = null;
				// With both views, the builder requests its canvas through the callback, which
				// also captures it. Trace-only takes its height from CloseNode, and timegraph-only
				// uses the configured height. With neither view, the canvas stays null.
				if (includeTimegraph && includeTracegraph)
				{
					renderer.RebuildBuilder(sizeWidth, sizeHeight, lc, null,
										(w, h) =>
                                        {
                                            var scale = 1;
                                            canvas = CreatePlatformCanvas(new Size(w * scale, h * scale));
                                            canvas.Scale(scale);
                                            return canvas;
                                        }
										);
				}
				else if (includeTracegraph)
				{
					var sizeTrace = new Size(sizeWidth, renderer.CloseNode());
					canvas = CreatePlatformCanvas(sizeTrace);
					renderer.AttachView(canvas, sizeTrace, lc, null);
				}
				else if (includeTimegraph)
				{
					var sizeLatency = new Size(sizeWidth, sizeHeight);
					canvas = CreatePlatformCanvas(sizeLatency);
					renderer.ClosePciture(glavm, canvas, sizeLatency);
				}
				return canvas;
			}
			finally
			{
				tgvm?.FreeFunction();
				glavm?.Dispose();
			}
		}

		public void SaveImageFile()
		{
			// OfLast is in seconds, so the default of 3600 covers the last hour.
			var olderThan = TimeSpan.FromSeconds(OfLast);
			var width = ImageWidth;
			var height = TimegraphHeight;
			var collector = Collector;
			var host = collector.GetTargetHost();
			string filepath = GetFilePath();
			var canvas = GetScreenshot(olderThan, width, height, PingServer, LicenseService,
			collector, host,
			IncludeTimegraph, IncludeTracegraph, filepath);
			// A null canvas, which occurs when neither view is included, writes no file. Otherwise
			// the PNG is encoded into memory first and then copied into a file, which
			// FileMode.Create overwrites if it already exists.
			if (canvas != null)
			{
				using (var stream = new MemoryStream())
				using (var fileStream = new System.IO.FileStream(filepath, FileMode.Create))
				{
					canvas.GetImage().SaveAsPng(stream);
					stream.Position = 0;
					stream.CopyTo(fileStream);
				}
			}
		}
	}
}
