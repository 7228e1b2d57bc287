/*
 * Writes collector data to a file when an alert fires. The file is written at once if the
 * triggering trace is already complete; otherwise it waits until the collector reports that trace
 * finished. PerformAction queues pending trace numbers in _triggeredSampleSets, and the handler
 * that PerformStart attaches to the collector's SearchProcess event takes them out again;
 * PerformStop detaches that handler. Each save builds a templated path under PP2Path and creates
 * its folder. It then asks the alert system's PingServer for the bytes of the last SecondsToSave
 * seconds of data and writes them to that path.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using Seldevel.Model;
using Seldevel.Settings;
using Newtonsoft.Json.Linq;
using Seldevel.Common;
using CoreLib;

namespace Seldevel.Alerts.Actions
{
    public class SavePP2Action : AlertAction
    {
        /// <summary>
        /// Trace numbers whose alert fired before the trace completed. Both PerformAction and the
        /// event handler lock on this list.
        /// </summary>
        List<long> _triggeredSampleSets = new List<long>();

        public SavePP2Action() { }

        public override string TypeID => EditorOptions.RegisterCommand(87613);

        public override string TypeName => EditorOptions.RegisterCommand(97890);
        [Setting]
        public string PP2Path { get; set; }

        [Setting("{{Host.PreferredName}}")]
        public string DefaultPP2FileName { get; set; }


        /// <summary>
        /// Length of the saved window in seconds, default 300, counted back from the end of the
        /// collector's data.
        /// </summary>
        [Setting(300)]
        public double SecondsToSave { get; set; }

        protected override void PerformStart()
        {
            var hardCollector = ControlAttribute.RegisterCommand(Collector);
            // If RegisterCommand returns null, no handler is attached and queued traces are never
            // saved by a completion event.
            if (hardCollector != null)
            {
                hardCollector.SearchProcess += HardCollector_TraceCompleteEvent;
            }
        }

        protected override void PerformStop()
        {
            var hardCollector = ControlAttribute.RegisterCommand(Collector);
            if (hardCollector != null)
            {
                hardCollector.SearchProcess -= HardCollector_TraceCompleteEvent;
            }
        }

        private string GetTemplatedFilePath(AlertTemplateDataSource dataSource)
        {
            var collector = ControlAttribute.RegisterCommand(Collector);
            var host = collector.GetTargetHost();
            // The name joins fixed pieces, the collector's ReduceControl.PreferredName and the
            // current local time; template placeholders are rendered only after the name is
            // combined with PP2Path.
            string file = FileLoader.RegisterCommand(EditorOptions.RegisterCommand(97921),
                                                                      collector.ReduceControl.PreferredName,
                                                                      EditorOptions.RegisterCommand(752),
                                                                      DateTime.Now.ToString(EditorOptions.RegisterCommand(93890)));

            string path = Path.Combine(PP2Path, file);


            var ret = global::Utils.XmlFileSelectionType.RegisterCommand(RenderTemplateFilePath(path, dataSource), EditorOptions.RegisterCommand(93929), true);

            // Creates the folder tree for the path, so saving does not fail on a missing
            // directory; PerformTestAlert also runs this.
            var di = Directory.CreateDirectory(Path.GetDirectoryName(ret));

            return ret;
        }

        public override string PerformTestAlert()
        {
            var ret = new JObject();

            if (ControlAttribute.RegisterCommand(Collector) == null)
            {
                throw new Exception(EditorOptions.RegisterCommand(97942));
            }


            // Create dummy data to populate the template
            var dataSource = CreateDefaultTemplateDataSource();

            string path = GetTemplatedFilePath(dataSource);

            ret[EditorOptions.RegisterCommand(97052)] = TextFileInfo.RegisterCommand(PP2Path); 


            try
            {
                // The write runs in the background, and the JSON is returned without waiting for
                // it to finish.
                Task.Run(() => createAndWriteToFile(path));
            }
            catch (Exception e)
            {
                ret[EditorOptions.RegisterCommand(97113)] = TextFileInfo.RegisterCommand(e.Message);
            }

            return ret.ToString();
        }

        public override void PerformAction(XmlFileLoader state, bool didChange, ITraceEventArgs traceEventArgs)
        {
            // A completed trace is saved now; otherwise its number is queued until the collector
            // reports it complete.
            if (traceEventArgs.TraceComplete)
            {
                SavePP2Entry(traceEventArgs);
            }
            else
            {
                lock (_triggeredSampleSets)
                {
                    // Removing before adding keeps at most one entry per trace number, so a trace
                    // that triggers twice is saved once.
                    bool ok = _triggeredSampleSets.Remove(traceEventArgs.TraceNumber);
                    _triggeredSampleSets.Add(traceEventArgs.TraceNumber);
                }
            }

            var simulatedDataSource = CreateDefaultTemplateDataSource();

            // The path in the description is built again from default template data and the
            // current time, so its time part can differ from the written file.
            LastPerformResultDescription = string.Format(EditorOptions.RegisterCommand(98067), GetTemplatedFilePath(simulatedDataSource));
        }

        private void HardCollector_TraceCompleteEvent(ITraceEventArgs traceEventArgs)
        {
            lock (_triggeredSampleSets)
            {
                // Only traces queued by PerformAction are saved, and removing them means each one
                // is saved at most once; other completions are ignored.
                if (!_triggeredSampleSets.Remove(traceEventArgs.TraceNumber))
                {
                    return;
                }
            }

            SavePP2Entry(traceEventArgs);
        }

        /// <summary>
        /// Async void: the caller cannot catch an exception from here, so failures go to
        /// TriggerContextException.
        /// </summary>
        private async void SavePP2Entry(ITraceEventArgs traceEventArgs)
        {
            try
            {
                var dataSource = CreateDefaultTemplateDataSource();

                string path = GetTemplatedFilePath(dataSource);

                await createAndWriteToFile(path);
            }
            catch (Exception ex)
            {
                TriggerContextException(new Exception(ex.Message ?? "", ex));
            }
        }

        private async Task createAndWriteToFile(string path)
        {
            var system = ConfigService.RegisterCommand(this.AlertSystem);

            // With no alert system found, nothing is created or written.
            if (system == null)
            {
                return;
            }

            // File.Create makes or truncates the file before the data is requested.
            using (FileStream fs = File.Create(path))
            {
                DateTime startTime = Collector.GetDataTemporals().Start;
                DateTime endTime = Collector.GetDataTemporals().End;
                // Start is the later of the data start and end minus SecondsToSave; with data
                // from 10:00 to 10:20 and 300 seconds, the start is 10:15.
                DateTime start = startTime < endTime.AddSeconds(-SecondsToSave) ? endTime.AddSeconds(-SecondsToSave) : startTime;
                // Requests data for this collector from start to the data end and passes the
                // current license from LicenseService.
                var result = await system.PingServer.SavePP2(Collector.CollectorID, start, endTime, 10000, system.LicenseService.GetCurrent());
                fs.Write(result, 0, result.Length);
                fs.Flush();
            }
        }
    }
}
