/*
 * Forwards sentinel and Magneto requests from PingServer to the clients held by magHubService.
 * When magHubService is null, some methods fall back to SolutionResolver.reasonEnabled or
 * MenuProvider.reasonEnabled; most others throw when no client is available. Starting LND waits
 * for a matching acknowledgement, while stopping only queues a message. CreateSentinel also
 * records the new sentinel in the stored MagHubClient settings. Client calls that return a success
 * flag and text turn a false flag into an exception or return the text.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using MagHubClient;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using Remoting;
using Seldevel.Controller;

namespace CoreLib
{
    public partial class PingServer : RemotableService, IPingServer, IDisposable
    {
        /// <summary>
        /// Awaits GetSentinels and counts it; a null sequence yields 0 instead of throwing.
        /// </summary>
        public async Task<int> GetSentinelCount() => (await GetSentinels())?.Count() ?? 0;

        public async Task<bool> StartLndOnSentinel(long sentinelId, string requestGuid, bool useProtocolArp, bool useProtocolSsdp, bool useProtocolSubnetPing, bool useProtocolZeroconf)
        {
            LndRequestMessage request;
            // The fallback client is consulted only when magHubService itself is null; the method
            // throws only if the chosen client is null.
            MagnetoClient client = magHubService == null ? SolutionResolver.reasonEnabled : magHubService.MagnetoClient;
            if (client == null)
            {
                throw new Exception(EditorOptions.RegisterCommand(160940));
            }
            request = new LndRequestMessage() { SentinelID = sentinelId, MagnetoUniqueID = client.MagnetoUniqueID, RequestGuid = requestGuid, UseProtocolArp = useProtocolArp, UseProtocolSsdp = useProtocolSsdp, UseProtocolSubnetPing = useProtocolSubnetPing, UseProtocolZeroconf = useProtocolZeroconf };

            // The filter matches replies by RequestGuid, so a guid reused across concurrent
            // requests could match the wrong acceptance. The token source cancels after ten
            // seconds. The reply value is discarded, and true is returned only once this await
            // completes.
            await client.SendMessageWithExpectedResponse<LndRequestAcceptedMessage>(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token, request, response => response.RequestGuid == request.RequestGuid);

            return true;
        }

        public async Task<bool> StopLndOnSentinel(long sentinelId, string requestGuid)
        {
            var client = magHubService == null ? SolutionResolver.reasonEnabled : magHubService.MagnetoClient;
            if (client == null)
            {
                throw new Exception(EditorOptions.RegisterCommand(160940));
            }

            var message = new LndStopMessage() { SentinelID = sentinelId, MagnetoUniqueID = client.MagnetoUniqueID, RequestGuid = requestGuid };

            // No acknowledgement is awaited here; the result only says whether the outbox dataflow
            // block accepted the message, which DataflowBlock.SendAsync reports as false when the
            // target declines it.
            return await DataflowBlock.SendAsync<object>(client.MagnetoMessageOutboxQueue, message);
        }

        /// <summary>
        /// Creates a new sentinel and adds it to the stored client settings.
        /// </summary>
        public async Task<ClientSentinelInfo> CreateSentinel(string name)
        {
            // A missing magHubService or MagnetoClient leaves a null task here, and awaiting it throws a
            // NullReferenceException rather than the explicit errors used elsewhere.
            var sentinelInfo = await magHubService?.MagnetoClient?.CreateSentinel(name);
            // Converts the hub's sentinel record into the client-side form before it is stored and
            // returned.
            var clientSentinelInfo = ClientSentinelInfo.FromSentinelInfo(sentinelInfo);
            var settings = SettingStorage.GetMagHubClientSettings();
            // Only callers that lock the same settings object are serialized, so the add and save
            // happen together for them.
            lock (settings)
            {
                settings.SentinelInfos.Add(clientSentinelInfo);
                var savedSettings = SettingStorage.SaveMagHubClientSettings(settings);
            }

            return clientSentinelInfo;
        }

        public async Task DeleteSentinel(string sentinelId)
        {
            // Separate checks give distinct error texts for a missing service and a missing
            // Magneto client; GetSentinelInfo and SendSentinelMagicLink follow the same pattern.
            if (magHubService == null)
            {
                throw new Exception(EditorOptions.RegisterCommand(161005));
            }

            if (magHubService.MagnetoClient == null)
            {
                throw new Exception(EditorOptions.RegisterCommand(161064));
            }

            await magHubService.MagnetoClient.DeleteSentinel(sentinelId);
        }

        public async Task<SentinelInfoWithSessionCounts> GetSentinelInfo(long sentinelId)
        {
            if (magHubService == null)
            {
                throw new Exception(EditorOptions.RegisterCommand(161005));
            }

            if (magHubService.MagnetoClient == null)
            {
                throw new Exception(EditorOptions.RegisterCommand(161064));
            }

            // The client returns a tuple of both session counts plus the sentinel record, which is
            // repackaged below.
            var (allSessions, associatedSessions, sentinelInfo) = await magHubService.MagnetoClient.GetSentinelInfo(sentinelId);
            var result = new SentinelInfoWithSessionCounts { AllSessions = allSessions, AssociatedSessions = associatedSessions, Info = ClientSentinelInfo.FromSentinelInfo(sentinelInfo) };
            return result;
        }

        public async Task<string> SendSentinelMagicLink(string target, string recipient)
        {
            if (magHubService == null)
            {
                throw new Exception(EditorOptions.RegisterCommand(161005));
            }

            if (magHubService.MagnetoClient == null)
            {
                throw new Exception(EditorOptions.RegisterCommand(161064));
            }

            // The success flag is ignored, so the caller receives the message text whether or not
            // sending worked. The recipient is passed before the target, the reverse of this
            // method's parameter order.
            var (success, message) = await magHubService.MagnetoClient.SendMagicLink(recipient, target);
            return message;
        }

        public async Task<string> TestMagnetoConfiguration(string configUrl)
        {
            var client = magHubService == null ? SolutionResolver.reasonEnabled : magHubService.MagnetoClient;
            if (client == null)
            {
                // This retry still goes through magHubService, so it relies on magHubService being non-null whenever
                // the client is missing.
                magHubService.UpdateMagHubClients(true);
                client = magHubService == null ? SolutionResolver.reasonEnabled : magHubService.MagnetoClient;
            }

            // Starts the connection maintainer only if not already connected, then waits a fixed
            // second; a connection that takes longer is reported as failed.
            if (!MagHubClientConnectionStateExt.IsConnected(client.ConnectionState)) client.StartConnectionMaintainer();
            await Task.Delay(1000);
            // On failure the returned text combines a fixed string with the client's
            // LastConnectionErrorMessage.
            if (!MagHubClientConnectionStateExt.IsConnected(client.ConnectionState)) return GroupManager.RegisterCommand(EditorOptions.RegisterCommand(161123), client.LastConnectionErrorMessage, EditorOptions.RegisterCommand(752));
            return EditorOptions.RegisterCommand(161162);
        }

        public async Task<string> TestSentinelConfiguration()
        {
            // Same flow as the Magneto test, but with the MenuProvider.reasonEnabled fallback and
            // the client's own IsConnected property.
            var client = magHubService == null ? MenuProvider.reasonEnabled : magHubService.SentinelClient;
            if (client == null)
            {
                // The Sentinel client is refreshed the same way as in TestMagnetoConfiguration
                // before the connection check.
                magHubService.UpdateMagHubClients(true);
                client = magHubService == null ? MenuProvider.reasonEnabled : magHubService.SentinelClient;
            }

            if (!client.IsConnected) client.StartConnectionMaintainer();
            await Task.Delay(1000);
            if (!client.IsConnected) return GroupManager.RegisterCommand(EditorOptions.RegisterCommand(161123), client.LastConnectionErrorMessage, EditorOptions.RegisterCommand(752));
            return EditorOptions.RegisterCommand(161162);
        }

        public async Task<string> GetAutoSentinelConfigCode()
        {
            var link = await GetAutoSentinelConfigLink();
            // Keeps the text after the last '/': for "x/y/AB12" the code is "AB12". With no slash,
            // LastIndexOf gives -1, so the whole link is used.
            var code = link.Substring(link.LastIndexOf('/') + 1);
            return BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(161213), code);
        }

        public async Task<string> GetAutoSentinelConfigLink()
        {
            var client = magHubService?.MagnetoClient;
            var result = await client?.GetAutoSentinelConfigLink();

            // Item1 is the success flag and Item2 is either the link or the error text, which
            // becomes the exception message on failure.
            if (!result.Item1) throw new Exception(result.Item2);

            return result.Item2;
        }

        public async Task<string> SetAutoSentinelConfigLink(string link)
        {
            var client = magHubService?.MagnetoClient;
            var result = await client?.SetAutoSentinelConfigLink(link);

            // Same convention as GetAutoSentinelConfigLink: on success the client's text in Item2
            // is returned.
            if (!result.Item1) throw new Exception(result.Item2);

            return result.Item2;
        }
    }
}
