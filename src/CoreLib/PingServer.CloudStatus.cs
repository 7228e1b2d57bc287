/*
 * Handles the cloud-connect side of the ping server: reporting session counts, exporting a
 * collector's data to bytes, enabling the cloud service from the current license, applying an
 * agent config, and fetching and caching the sentinel list. An export starts in ViewLayout, which
 * fills a SelectionProvider, hands it to an EditorInfo whose method runs on the thread pool, and
 * then clears the collector and passes it back. The small sealed classes hold captured state so
 * that one of their methods can be passed as a parameterless delegate or used as a collector
 * predicate. The methods share memoryOptions, magHubService and the settings read and saved
 * through SettingStorage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MagHubClient;
using Remoting;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Persistence;

namespace CoreLib
{
    public partial class PingServer : RemotableService, Seldevel.Controller.IPingServer, IDisposable
    {
        /// <summary>
        /// Does nothing unless Magneto is enabled; otherwise it waits half a second, then raises
        /// bdu, if a handler is attached, with the entitled limit and the running count.
        /// </summary>
        public async Task CheckStatusAndUpdateCloudConnectTraceBar()
        {
            if (!IsMagnetoEnabled())
            {
                return;
            }

            await Task.Delay(500);

            // A NullReferenceException thrown while fetching counts or raising the event ends the
            // call with no event; other exceptions reach the awaiting caller.
            try
            {
                var sessions = await GetEntitledAndRunningSessionCountForMagnetosAccount();
                bdu?.Invoke(new CloudConnectStatusBarArgs()
                {
                    SessionLimit = sessions.EntitledCount,
                    RunningSessions = sessions.RunningCount
                });
            }
            catch (NullReferenceException)
            {
            }
        }

        /// <summary>
        /// Inputs of one export run, filled by ViewLayout and read by EditorInfo on a worker
        /// thread.
        /// </summary>
        private sealed class SelectionProvider
        {
            public Collector queue;
            public string demo;
            public PingServer invoker;
            public int previousAddress;
            public FocusRange filter;
        }

        /// <summary>
        /// Exports the collector obtained for toolboxId and returns the bytes written to an
        /// in-memory stream.
        /// </summary>
        async Task<byte[]> ViewLayout(int previousAddress, ILicense license, DateTime start, DateTime end, string toolboxId)
        {
            var selection = new SelectionProvider();
            selection.invoker = this;
            selection.previousAddress = previousAddress;
            selection.demo = memoryOptions.QuoteForm;
            // The quote form text is passed to the exporter only in free mode; licensed runs get
            // an empty string.
            if (!license.IsFreeMode())
            {
                selection.demo = string.Empty;
            }

            // The filter stays EditorEditor.reasonEnabled unless PageToken.RegisterCommand accepts
            // start against noDate, which RegistryTable.RegisterCommand may set through the ref;
            // then start and end ticks bound the range.
            selection.filter = EditorEditor.reasonEnabled;
            var noDate = default(DateTime);
            RegistryTable.RegisterCommand(ref noDate);
            if (PageToken.RegisterCommand(start, noDate))
            {
                selection.filter = new FocusRange() {Start = start.Ticks, End = end.Ticks};
            }

            // The outer finally clears this collector's ayd under a lock on that same list and
            // hands it to optionsSite.IncreaseConnection, even when the export throws.
            var queue = AddToolbox(toolboxId);
            selection.queue = queue;

            try
            {
                // Clamps the start point, for example with dataMap 200: -1 becomes 200, 350
                // becomes 200, 50 stays 50.
                if (selection.previousAddress == -1 || selection.previousAddress > dataMap)
                    selection.previousAddress = dataMap;
                EditorInfo editor = new EditorInfo();
                editor.selection = selection;
                editor.output = new MemoryStream();
                try
                {
                    // The bytes are copied with ToArray before the inner finally disposes the
                    // stream.
                    await Task.Run(editor.RegisterCommand);
                    byte[] result = editor.output.ToArray();
                    return result;
                }
                finally
                {
                    if (editor.output != null)
                    {
                        editor.output.Dispose();
                    }
                }
            }
            finally
            {
                lock (selection.queue.ayd)
                    selection.queue.ayd.Clear();
                optionsSite.IncreaseConnection(selection.queue);
            }
        }

        /// <summary>
        /// Pairs the output stream with the selection so that RegisterCommand can be given to
        /// Task.Run.
        /// </summary>
        private sealed class EditorInfo
        {
            public MemoryStream output;
            public SelectionProvider selection;

            internal void RegisterCommand()
            {
                // Platform and quote form values come from the owning server's memoryOptions at
                // the time the worker runs.
                PP2Exporter.RegisterCommand(selection.queue, output, selection.demo, selection.invoker.memoryOptions.PP2Platform,
                    selection.invoker.memoryOptions.AboutInfo.Platform, selection.invoker.memoryOptions.AboutInfo.QuoteForm, selection.previousAddress, selection.filter);
            }
        }

        /// <summary>
        /// Both methods remove progress.LoaderID from invoker.bee while holding a lock on bee.
        /// </summary>
        private sealed class AspectTree
        {
            public PingServer invoker;
            public Seldevel.Model.ProgressInfo progress;

            internal void RegisterCommand()
            {
                lock (invoker.bee)
                    invoker.bee.Remove(progress.LoaderID);
            }

            internal void IncreaseConnection()
            {
                lock (invoker.bee)
                    invoker.bee.Remove(progress.LoaderID);
            }
        }

        private sealed class AssistantLayout
        {
            public Seldevel.Model.ProgressInfo progress;

            /// <summary>
            /// Keeps the progress object alive for ten seconds before disposing it.
            /// </summary>
            internal async Task RegisterCommand()
            {
                await Task.Delay(TimeSpan.FromSeconds(10));
                progress.Dispose();
            }
        }

        private sealed class ContextStream
        {
            public Seldevel.Model.ProgressInfo progress;

            /// <summary>
            /// Same ten-second delay followed by disposal as AssistantLayout.
            /// </summary>
            internal async Task RegisterCommand()
            {
                await Task.Delay(TimeSpan.FromSeconds(10));
                progress.Dispose();
            }
        }

        private sealed class XmlFileSet
        {
            public PingServer invoker;
            public int resourceId;

            /// <summary>
            /// Forwards resourceId to builderEvents.ProcessResource.
            /// </summary>
            internal void RegisterCommand()
            {
                invoker.builderEvents.ProcessResource(resourceId);
            }
        }

        /// <summary>
        /// Runs DeleteSession on the thread pool and returns its string result.
        /// </summary>
        async Task<string> GroupResolver(string sessionId)
        {
            DeviceLayout deleter = new DeviceLayout();
            deleter.invoker = this;
            deleter.sessionId = sessionId;
            return await Task.Run(deleter.RegisterCommand);
        }

        private sealed class DeviceLayout
        {
            public PingServer invoker;
            public string sessionId;

            internal string RegisterCommand()
            {
                return invoker.DeleteSession(sessionId);
            }
        }

        private sealed class ContextHelper
        {
            public string sessionId;

            /// <summary>
            /// Matches a collector whose SessionID DomainLayout.RegisterCommand pairs with the
            /// stored sessionId.
            /// </summary>
            internal bool RegisterCommand(Collector queue)
            {
                return DomainLayout.RegisterCommand(queue.SessionID, sessionId);
            }
        }

        /// <summary>
        /// Returns a message from EditorOptions.RegisterCommand: code 160836 only after the hub
        /// accepts the license, code 160658 in every failure case handled here.
        /// </summary>
        public async Task<string> EnableMagnetoFromLicense(string account)
        {
            try
            {
                var cloudSettings = SettingStorage.GetServerSettings().CloudServerSettings;
                // When no GetCurrentLicense delegate is set, DomainAttribute.reasonEnabled is used
                // instead.
                EditorScope currentLicense = (GetCurrentLicense ?? (() => DomainAttribute.reasonEnabled))();
                if (cloudSettings.IsSentinelClient)
                {
                    // A sentinel client throws; the catch below reports the exception through bdq
                    // and returns the failure message.
                    throw new Seldevel.Settings.CloudConnectConfigException(EditorOptions.RegisterCommand(160492));
                }

                if (currentLicense == null || !currentLicense.Entitled || !currentLicense.IsOK)
                {
                    return EditorOptions.RegisterCommand(160658);
                }

                if (!await magHubService.EnableMagnetoFromLicense(currentLicense.LicenseKeyCode, account, memoryOptions.QuoteForm))
                    return EditorOptions.RegisterCommand(160658);
                return EditorOptions.RegisterCommand(160836);
            }
            catch (Seldevel.Settings.CloudConnectConfigException ex)
            {
                bdq?.Invoke(ex);
                return EditorOptions.RegisterCommand(160658);
            }
        }

        public async Task UpdateAgentFromConfig(Seldevel.Controller.CloudConnectAgentConfig agentConfig)
        {
            // Returns with no change when DomainLayout.RegisterCommand matches the new link ID to
            // the stored AgentLinkID.
            if (DomainLayout.RegisterCommand(agentConfig.ConfigLinkID,
                SettingStorage.GetServerSettings().CloudServerSettings.AgentLinkID))
            {
                return;
            }

            var configUrl = await magHubService.GetAutoSentinelLinkFromConfig(agentConfig);
            if (string.IsNullOrEmpty(configUrl))
            {
                // A null or empty URL throws before any setting is written.
                throw new Exception(EditorOptions.RegisterCommand(160893));
            }

            UseMagHubConfigUrl(configUrl);
            var serverSettings = SettingStorage.GetServerSettings();
            var cloudServerSettings = serverSettings.CloudServerSettings;
            // Agent name and link ID are stored and the whole server settings object saved, and
            // only then is bdp raised with Enabled set to true.
            cloudServerSettings.AgentName = agentConfig.AgentName;
            cloudServerSettings.AgentLinkID = agentConfig.ConfigLinkID;
            SettingStorage.SaveServerSettings(serverSettings);
            bdp?.Invoke(new AgentEnablementChangedArgs()
            {
                Enabled = true
            });
        }

        private sealed class AddinCollection
        {
            public ISessionSnapshot snapshot;

            /// <summary>
            /// True only for Magneto-mode collectors whose CloneStream equals the snapshot's
            /// HubSessionID.
            /// </summary>
            internal bool RegisterCommand(Collector queue)
            {
                if (queue.aya == CollectorMode.Magneto)
                {
                    return queue.CloneStream == snapshot.HubSessionID;
                }

                return false;
            }
        }

        public async
            Task<IEnumerable<ClientSentinelInfo>> GetSentinels()
        {
            // Uses SolutionResolver.reasonEnabled when there is no hub service; a null client
            // returns XmlFileSettings.reasonEnabled and leaves the cache alone.
            MagnetoClient client = magHubService == null ? SolutionResolver.reasonEnabled : magHubService.MagnetoClient;
            if (client == null)
            {
                return XmlFileSettings.reasonEnabled;
            }

            var sentinels = await client.GetClusterSentinels();
            // A null reply from the cluster maps to ViewContext.reasonEnabled.
            var infos = sentinels == null
                ? ViewContext.reasonEnabled
                : sentinels.Select(ClientSentinelInfo.FromSentinelInfo).ToList();
            if (infos != null)
            {
                // Results sorted by Name replace the cached sentinel list under a lock on the
                // settings object, are saved, and are returned.
                infos = infos.OrderBy(info => info.Name).ToList();
                var clientSettings = SettingStorage.GetMagHubClientSettings();
                lock (clientSettings)
                {
                    clientSettings.SentinelInfos.Clear();
                    clientSettings.SentinelInfos.AddRange(infos);
                    var savedSettings = SettingStorage.SaveMagHubClientSettings(clientSettings);
                }

                return infos;
            }

            return infos;
        }
    }
}
