using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;
using Remoting;
using Seldevel.Model;
using Seldevel.Persistence;
using Seldevel.Settings;
using Seldevel.Licensing;
using Seldevel.Controller;
using Seldevel.ExceptionManagement;
using MetaUI;
using MagHubShared;

// This file provides the RemotableDomain implementation of functions that can be invoked remotely from the UI.


namespace CoreLib
{
    public class DomainInvoker : Remotable, IPingServer, IDisposable {
		/// <summary>
		/// Static, so one counter is shared by every DomainInvoker in the process;
		/// IncrementCallCount is the only code here that changes it.
		/// </summary>
		private static int callCount = 0;
		
		/// <summary>
		/// Maps a collector ID to the pending or finished remote lookup for it. The first caller
		/// for an ID creates the TaskCompletionSource and fills it, and later callers wait on its
		/// Task. An entry is removed when the fetch returns null or throws, so the next call for
		/// that ID starts a fresh lookup. Every access to this dictionary is made while holding a
		/// lock on it.
		/// </summary>
		Dictionary<string, TaskCompletionSource<CollectorProxy>> collectors = new Dictionary<string, TaskCompletionSource<CollectorProxy>>();
		
		// This is used to keep track of outstanding summaries.
		Dictionary<string, SummaryProxy> summaries = new Dictionary<string, SummaryProxy>();
		
        /// <summary>
        /// Interlocked.Increment returns the value after the increment, so two concurrent callers
        /// never get the same number.
        /// </summary>
        private static int IncrementCallCount()
		{
			// We don't really need to synchronize these, but it is a nice touch.
			return Interlocked.Increment(ref callCount);
		}

        /// <summary>
        /// The name and transport go to the Remotable base; the base's Transport property is later
        /// handed to progress proxies in CreateProgressInfo.
        /// </summary>
        public DomainInvoker(string name, IClientTransport transport) : base(name, transport) {}

		/// <summary>
		/// Every event below follows this pattern. The string key is produced by nameof, so
		/// renaming an event also changes the name passed to SubscribeEvent and UnsubscribeEvent.
		/// </summary>
		public event AggregationProcessStateChanged AggregationProcessStateChanged
		{
			add {SubscribeEvent(value, nameof(AggregationProcessStateChanged));}
			remove { UnsubscribeEvent(value, nameof(AggregationProcessStateChanged));}
		}
		
		public event PersistenceStateUpdated SessionPersistenceUpdated
		{
			add {SubscribeEvent(value, nameof(SessionPersistenceUpdated));}
			remove { UnsubscribeEvent(value, nameof(SessionPersistenceUpdated));}
		}

		public event SquadListUpdated SquadListUpdated
		{
			add {SubscribeEvent(value, nameof(SquadListUpdated));}
			remove { UnsubscribeEvent(value, nameof(SquadListUpdated));}
		}

		public event SquadStartedRunningEvent SquadStartedRunning
		{
			add {SubscribeEvent(value, nameof(SquadStartedRunning));}
			remove { UnsubscribeEvent(value, nameof(SquadStartedRunning));}
		}

		public event CollectorStatusEventHandler CollectionStatusEvent
		{
			add {SubscribeEvent(value, nameof(CollectionStatusEvent));}
			remove { UnsubscribeEvent(value, nameof(CollectionStatusEvent));}
		}

		public event EventHandler<ClientActionBundle> InsertToolbar
		{
			add {SubscribeEvent(value, nameof(InsertToolbar));}
			remove { UnsubscribeEvent(value, nameof(InsertToolbar));}
		}

		public event SettingsChangedEventHandler SettingsChangedEvent
		{
			add {SubscribeEvent(value, nameof(SettingsChangedEvent));}
			remove { UnsubscribeEvent(value, nameof(SettingsChangedEvent));}
		}

		public event SummaryEvent SummaryListUpdated
		{
			add {SubscribeEvent(value, nameof(SummaryListUpdated));}
			remove { UnsubscribeEvent(value, nameof(SummaryListUpdated));}
		}
		
		public event MagnetoClientStateChanged MagnetoClientChanged
		{
			add { SubscribeEvent(value, nameof(MagnetoClientChanged)); }
			remove { UnsubscribeEvent(value, nameof(MagnetoClientChanged)); }
		}

		public event MagnetoConnectionChanged MagnetoConnectionChanged
		{
			add { SubscribeEvent(value, nameof(MagnetoConnectionChanged)); }
			remove { UnsubscribeEvent(value, nameof(MagnetoConnectionChanged)); }
		}

		public event SentinelConnectionChanged SentinelConnectionChanged
		{
			add { SubscribeEvent(value, nameof(SentinelConnectionChanged)); }
			remove { UnsubscribeEvent(value, nameof(SentinelConnectionChanged)); }
		}

		public event MagnetoSentinelOnlineStatusChanged MagnetoSentinelOnlineStatusChanged
		{
			add { SubscribeEvent(value, nameof(MagnetoSentinelOnlineStatusChanged)); }
			remove { UnsubscribeEvent(value, nameof(MagnetoSentinelOnlineStatusChanged)); }
		}

		public event SentinelOfflineNotificationChanged SentinelOfflineNotification
		{
			add { SubscribeEvent(value, nameof(SentinelOfflineNotification)); }
			remove { UnsubscribeEvent(value, nameof(SentinelOfflineNotification)); }
		}

		public event PacketProtocolUpdate MagHubProtocolConfigured
		{
			add { SubscribeEvent(value, nameof(MagHubProtocolConfigured)); }
			remove { UnsubscribeEvent(value, nameof(MagHubProtocolConfigured)); }
		}

		public event MagnetoClientConnectionChanged MagnetoClientConnectionChanged
		{
			add { SubscribeEvent(value, nameof(MagnetoClientConnectionChanged)); }
			remove { UnsubscribeEvent(value, nameof(MagnetoClientConnectionChanged)); }
		}

		public event SentinelClientConnectionChanged SentinelClientConnectionChanged
		{
			add { SubscribeEvent(value, nameof(SentinelClientConnectionChanged)); }
			remove { UnsubscribeEvent(value, nameof(SentinelClientConnectionChanged)); }
		}

		public event SentinelLndDeviceDataReceived SentinelLndDeviceDataReceived
		{
			add { SubscribeEvent(value, nameof(SentinelLndDeviceDataReceived)); }
			remove { UnsubscribeEvent(value, nameof(SentinelLndDeviceDataReceived)); }
		}

		public event MessageNeedsDisplayed MagHubMessageNeedsDisplayed
		{
			add { SubscribeEvent(value, nameof(MagHubMessageNeedsDisplayed)); }
			remove { UnsubscribeEvent(value, nameof(MagHubMessageNeedsDisplayed)); }
		}

		public event CloudConnectEnabledChanged CloudConnectEnabled
		{
			add { SubscribeEvent(value, nameof(CloudConnectEnabled)); }
			remove { UnsubscribeEvent(value, nameof(CloudConnectEnabled)); }
		}

		public event AgentEnablementChanged AgentEnablementChanged
		{
			add { SubscribeEvent(value, nameof(AgentEnablementChanged)); }
			remove { UnsubscribeEvent(value, nameof(AgentEnablementChanged)); }
		}

		public event CloudConnectExceptionEventHandler CloudConnectExceptionEvent
		{
			add { SubscribeEvent(value, nameof(CloudConnectExceptionEvent)); }
			remove { UnsubscribeEvent(value, nameof(CloudConnectExceptionEvent)); }
		}

		public event VersionUpdateEvent VersionUpdateEvent
		{
			add { SubscribeEvent(value, nameof(VersionUpdateEvent)); }
			remove { UnsubscribeEvent(value, nameof(VersionUpdateEvent)); }
		}

		public event CloudConnectDeactivated CloudConnectDeactivated
		{
			add { SubscribeEvent(value, nameof(CloudConnectDeactivated)); }
			remove { UnsubscribeEvent(value, nameof(CloudConnectDeactivated)); }
		}

		public event SessionRefusedEventHandler SessionRefusedEvent
		{
			add { SubscribeEvent(value, nameof(SessionRefusedEvent)); }
			remove { UnsubscribeEvent(value, nameof(SessionRefusedEvent)); }
		}

		public event CloudConnectConfigChangedEvent CloudConnectConfigChangedEvent
		{
			add { SubscribeEvent(value, nameof(CloudConnectConfigChangedEvent)); }
			remove { UnsubscribeEvent(value, nameof(CloudConnectConfigChangedEvent)); }
		}

		public event CloudConnectMessageEvent CloudConnectMessageEvent
		{
			add { SubscribeEvent(value, nameof(CloudConnectMessageEvent)); }
			remove { UnsubscribeEvent(value, nameof(CloudConnectMessageEvent)); }
		}

		public event CloudConnectStatusBarEvent CloudConnectStatusBarEvent
		{
			add { SubscribeEvent(value, nameof(CloudConnectStatusBarEvent)); }
			remove { UnsubscribeEvent(value, nameof(CloudConnectStatusBarEvent)); }
		}

		/// <summary>
		/// A call with no parameters still sends an empty object array rather than null.
		/// </summary>
		public string GetCustomDataFolder() {
			return DoRemoteFunction<string>(GetMemberName(nameof(GetCustomDataFolder)), new object[]{});
		}
		
		/// <summary>
		/// Hands back a cached collector proxy, or fetches one remotely exactly once per ID while
		/// other callers for the same ID block until that fetch finishes.
		/// </summary>
		public ICollector GetCollectorByID(string collectorID)
		{
			// A null ID returns null before the cache is touched; Dictionary.TryGetValue would
			// otherwise throw ArgumentNullException on a null key.
			if (collectorID == null)
			{
				return null;
			}
			
			TaskCompletionSource<CollectorProxy> ai;
			// Set only by the thread that inserts the new TaskCompletionSource, so only that
			// thread makes the remote call.
			bool reconnect = false;

			// The lock covers only the check and insert, and the remote call runs after it is
			// released, so lookups for other IDs are not held up. Example: threads A and B both
			// ask for "c1". A finds no entry, inserts one and sets reconnect. B then finds A's
			// entry, skips the fetch and waits at the final GetResult for A to complete it.
			lock (collectors) {
				// See if this collector currently has a proxy in the AppDomain.
				if (!collectors.TryGetValue(collectorID, out ai)) {
					// Create a new collector.
					reconnect = true;
					ai = new TaskCompletionSource<CollectorProxy>();
					collectors.Add(collectorID, ai);
				}
			}

			if (reconnect)
			{
				try
				{
					CollectorProxy collectorEntry = DoRemoteFunction<CollectorProxy>(GetMemberName(nameof(GetCollectorByID)), new object[] { collectorID });

					// if the client automation service was stopped we'll get back a null here
					if (collectorEntry == null)
					{
						// The entry is removed before SetResult, so once waiters see null, a new
						// request for this ID starts a new lookup instead of reusing the null.
						lock (collectors) {
							collectors.Remove(collectorID);
						}
						ai.SetResult(null);
						return null;
					}

					// Register in two separate events.
					collectorEntry.SubscribeEventFirstCalled(nameof(CollectorProxy.StatusChanged), new Action<ICollectorStatusEventArgs>(args => collectorEntry.PrintConnection(args.NewStatus)));
					collectorEntry.SubscribeEventFirstCalled(nameof(CollectorProxy.TargetHostChanged), new Action<ITargetHostChangedArgs>(args => collectorEntry.OnTargetHostChanged()));
					// The result is published only after both subscriptions are made, so no waiter
					// receives the proxy before its handlers are attached. If either subscription
					// throws, the catch below drops the entry and fails the waiters.
					ai.SetResult(collectorEntry);
				}
				catch(Exception ex)
				{
					// As with a null result, the entry is dropped so a later call retries the
					// lookup. Threads waiting on this ID see the same exception rethrown from
					// GetResult. This thread rethrows the original exception as well.
					lock (collectors) {
						collectors.Remove(collectorID);
					}
					ai.SetException(ex);
					throw;
				}
			}

			// GetAwaiter().GetResult() blocks until the task finishes and rethrows a stored
			// exception as-is instead of wrapping it in AggregateException. For the thread that
			// did the fetch, the task is already complete at this point.
			return ai.Task.GetAwaiter().GetResult();
		}
		
		/// <summary>
		/// Task.Run moves the blocking lookup onto a thread-pool thread; that thread still blocks
		/// for the whole remote call and any wait on another caller's fetch.
		/// </summary>
		public Task<ICollector> GetCollectorByIDAsync(string collectorID)
		{
			// We need an async version of the code above so it's not done in this thread necessarily.
			return Task.Run(()=>this.GetCollectorByID(collectorID));
		}

		public string GetCollectorIDBySessionID(string sessionID)
		{
			return DoRemoteFunction<string>(GetMemberName(nameof(GetCollectorIDBySessionID)), new object[]{ sessionID});
		}
		
		/// <summary>
		/// Drops the cached entry only when the status is Closed, so the next GetCollectorByID for
		/// that ID fetches a new proxy. Other statuses leave the cache unchanged, and
		/// Dictionary.Remove on an absent key does nothing.
		/// </summary>
		private void OnCollectorStatusChanged(ICollectorStatusEventArgs e)
		{
			if (e.NewStatus==CollectorStatus.Closed)
			{
				lock (collectors) {
					// We don't need to dispose it because the proxy 'is' one.
					collectors.Remove(e.CollectorID);
				}
			}
		}


        public void UseMagHubConfigUrl(string url) {
			DoRemoteFunction(GetMemberName(nameof(UseMagHubConfigUrl)), new object[]{url});
		}

		/// <summary>
		/// The six arguments are sent in declaration order, with the four discovery flags after the
		/// sentinel ID and request GUID.
		/// </summary>
		public Task<bool> StartLndOnSentinel(long sentinelID, string requestGuid, bool useArp, bool useSsdp,
			bool useSubnetping, bool useZeroconf) {

			return this.DoRemoteFunctionAsync<bool>(GetMemberName(nameof(StartLndOnSentinel)), new object[]{ sentinelID, requestGuid,
				useArp, useSsdp, useSubnetping, useZeroconf });
		}

		public Task<bool> StopLndOnSentinel(long sentinelID, string requestGuid) {
			return DoRemoteFunctionAsync<bool>(GetMemberName(nameof(StopLndOnSentinel)), new object[]{ sentinelID, requestGuid });
		}

		public Task KeepSentinelLndAlive(long sentinelID) {
			return DoRemoteFunctionAsync(GetMemberName(nameof(KeepSentinelLndAlive)), new object[]{ sentinelID });
		}

		public Task<ISentinelConnectionInfo> GetSentinelConnectionInfo() {
			return DoRemoteFunctionAsync<ISentinelConnectionInfo>(GetMemberName(nameof(GetSentinelConnectionInfo)), new object[]{});
		}

		public Task<IMagnetoConnectionInfo> GetMagnetoConnectionInfo() {
			return DoRemoteFunctionAsync<IMagnetoConnectionInfo>(GetMemberName(nameof(GetMagnetoConnectionInfo)), new object[]{});
		}

		public Task UpdateAgentFromConfig(CloudConnectAgentConfig config) {
			return DoRemoteFunctionAsync(GetMemberName(nameof(UpdateAgentFromConfig)), new object[]{ config });
		}

		public Task<string> EnableMagnetoFromLicense(string magnetoName) {
			return DoRemoteFunctionAsync<string>(GetMemberName(nameof(EnableMagnetoFromLicense)), new object[]{ magnetoName });
		}

		public Task<ISessionSnapshot[]> GetUnloadedMagnetoSessions() {
			return DoRemoteFunctionAsync<ISessionSnapshot[]>(GetMemberName(nameof(GetUnloadedMagnetoSessions)), new object[]{});
		}

		public Task<bool> TestCloudConnectConnection() {
			return DoRemoteFunctionAsync<bool>(GetMemberName(nameof(TestCloudConnectConnection)), new object[]{});
		}

		/// <summary>
		/// The async and sync variants send different names, IsMagnetoEnabledAsync and
		/// IsMagnetoEnabled, because each uses nameof of its own method. The same holds for the
		/// other Async/sync pairs in this class.
		/// </summary>
		public Task<bool> IsMagnetoEnabledAsync() {
			return DoRemoteFunctionAsync<bool>(GetMemberName(nameof(IsMagnetoEnabledAsync)), new object[]{});
		}

		public bool IsMagnetoEnabled() {
			return DoRemoteFunction<bool>(GetMemberName(nameof(IsMagnetoEnabled)), new object[]{});
		}

		public Task<bool> IsSentinelEnabledAsync() {
			return DoRemoteFunctionAsync<bool>(GetMemberName(nameof(IsSentinelEnabledAsync)), new object[]{});
		}

		public bool IsSentinelEnabled() {
			return DoRemoteFunction<bool>(GetMemberName(nameof(IsSentinelEnabled)), new object[]{});
		}
		
		/// <summary>
		/// The boolean waitForFirstTrace travels as the fifth array element; the returned task
		/// completes when the remote call returns.
		/// </summary>
		public Task<string> CreateNewTraceOnSentinel(string targetDescription, string configID, TimeSpan traceInterval, 
			long sentinelID, bool waitForFirstTrace)
		{
			return DoRemoteFunctionAsync<string>(GetMemberName(nameof(CreateNewTraceOnSentinel)), new object[]{targetDescription, configID,
				traceInterval, sentinelID, waitForFirstTrace});
		}

		/// <summary>
		/// The IPAddress and TimeSpan are boxed into the object array alongside the strings; all
		/// seven values keep parameter order.
		/// </summary>
		public string CreateNewTrace(string targetDescription, IPAddress targetIP, string targetHostname, string configID,
			TimeSpan traceInterval, string newSessionID, bool autoStart)
		{
			return DoRemoteFunction<string>(GetMemberName(nameof(CreateNewTrace)), new object[]{targetDescription, targetIP, targetHostname,
				configID, traceInterval, newSessionID, autoStart});
		}

		/// <summary>
		/// Same seven arguments as CreateNewTrace, in the same order, but returned as a Task and
		/// sent under the CreateNewTraceAsync name.
		/// </summary>
		public Task<string> CreateNewTraceAsync(string targetDescription, IPAddress targetIP, string targetHostname, string configID,
			TimeSpan traceInterval, string newSessionID, bool autoStart)
		{
			return DoRemoteFunctionAsync<string>(GetMemberName(nameof(CreateNewTraceAsync)), new object[]{targetDescription, targetIP, targetHostname,
				configID, traceInterval, newSessionID, autoStart});
		}

		public string LoadSession(string sessionID)
		{
			return DoRemoteFunction<string>(GetMemberName(nameof(LoadSession)), new object[]{sessionID});
		}

		public string DeleteSession(string sessionID)
		{
			return DoRemoteFunction<string>(GetMemberName(nameof(DeleteSession)), new object[]{sessionID});
		}

		public Task<string> DeleteSessionAsync(string sessionID)
		{
			return DoRemoteFunctionAsync<string>(GetMemberName(nameof(DeleteSessionAsync)), new object[]{sessionID});
		}
		
		public bool ContainsCollectorKey(string collectorID)
		{
			return DoRemoteFunction<bool>(GetMemberName(nameof(ContainsCollectorKey)), new object[]{collectorID});
		}

		public void CloseAdHocsSessions() {
			DoRemoteFunction(GetMemberName(nameof(CloseAdHocsSessions)), new object[]{});
		}

		public bool IsPersistenceInitialized()
		{
			return DoRemoteFunction<bool>(GetMemberName(nameof(IsPersistenceInitialized)), new object[]{});
		}

		public override void Dispose()
		{
			base.Dispose();
		}

		public long GetSampleCountForSession(string sessionID)
		{
			return DoRemoteFunction<long>(GetMemberName(nameof(GetSampleCountForSession)), new object[]{sessionID});
		}
		
		public ISessionSnapshot[] GetAllStoredSessions()
		{
			return DoRemoteFunction<ISessionSnapshot[]>(GetMemberName(nameof(GetAllStoredSessions)), new object[]{});
		}

		public Task<ISessionSnapshot[]> GetAllStoredSessionsAsync()
		{
			return DoRemoteFunctionAsync<ISessionSnapshot[]>(GetMemberName(nameof(GetAllStoredSessionsAsync)), new object[]{});
		}
		
		public ISessionSnapshot[] SaveFunction()
		{
			return DoRemoteFunction<ISessionSnapshot[]>(GetMemberName(nameof(SaveFunction)), new object[]{});
		}

		public bool HasStoredSessions()
		{
			return DoRemoteFunction<bool>(GetMemberName(nameof(HasStoredSessions)), new object[]{});
		}

		public bool HasAnyCollectors()
		{
			return DoRemoteFunction<bool>(GetMemberName(nameof(HasAnyCollectors)), new object[]{});
		}

		public void ThrowTextException()
		{
			DoRemoteFunction(GetMemberName(nameof(ThrowTextException)), new object[]{});
		}
		
		public int CollectorCount()
		{
			return DoRemoteFunction<int>(GetMemberName(nameof(CollectorCount)), new object[]{});
		}
		
		public int RunningCollectorCount()
		{
			return DoRemoteFunction<int>(GetMemberName(nameof(RunningCollectorCount)), new object[]{});
		}

		public string[] GetRunningCollectorsIDs()
		{
			return DoRemoteFunction<string[]>(GetMemberName(nameof(GetRunningCollectorsIDs)), new object[]{});
		}

		public Task<string> GetSentinelConfigLink(string sentinelUniqueId) {
			return DoRemoteFunctionAsync<string>(GetMemberName(nameof(GetSentinelConfigLink)), new object[]{ sentinelUniqueId });
		}

		public Task<string> GetAutoSentinelConfigLink() {
			return DoRemoteFunctionAsync<string>(GetMemberName(nameof(GetAutoSentinelConfigLink)), new object[]{});
		}

		public CloudConnectAgentConfig  GetAgentConfigSettings() {
			return DoRemoteFunction<CloudConnectAgentConfig>(GetMemberName(nameof(GetAgentConfigSettings)), new object[]{});
		}

		public Task<string> GetNewAgentConfigLink() {
			return DoRemoteFunctionAsync<string>(GetMemberName(nameof(GetNewAgentConfigLink)), new object[]{});
		}

		public void ClearCloudConnectConfig() {
			DoRemoteFunction(GetMemberName(nameof(ClearCloudConnectConfig)), new object[]{});
		}

		public Task<string> SendSentinelAutoConfigLink(string destinationEmail) {
			return DoRemoteFunctionAsync<string>(GetMemberName(nameof(SendSentinelAutoConfigLink)), new object[]{ destinationEmail });
		}
		
		/// <summary>
		/// The proxy returned by the remote call is given this invoker's transport before it is
		/// handed out, so its own later calls travel over the same connection.
		/// </summary>
		public IProgressInfo CreateProgressInfo()
		{
			ProgressInfoProxy remote =  DoRemoteFunction<ProgressInfoProxy>(GetMemberName(nameof(CreateProgressInfo)), new object[]{});
			remote.SetTransport(Transport);
			return remote;
		}

		public string LoadPPSample(string filePath, string loaderID)
		{
			return DoRemoteFunction<string>(GetMemberName(nameof(LoadPPSample)), new object[]{filePath, loaderID});
		}
		
		/// <summary>
		/// bWorkspace is sent explicitly even when the default false is used, so the array always
		/// has seven elements.
		/// </summary>
		public string LoadPP2(byte[] fileBytes, string loaderID, int numOfSamples, bool importToDB, 
		                      string newSessionID, string targetDescription, bool bWorkspace = false)
		{
			return DoRemoteFunction<string>(GetMemberName(nameof(LoadPP2)), new object[]{fileBytes, loaderID,
				                                numOfSamples, importToDB, newSessionID, targetDescription,
				                                bWorkspace});
		}
		
		/// <summary>
		/// Both SavePP2 overloads send the same name from nameof(SavePP2); they differ only in the
		/// array, which holds five values here (with the time range) and three in the overload
		/// below.
		/// </summary>
		public Task<byte[]> SavePP2(string collectorID, DateTime startTime, DateTime endTime,
		                            int maxSampleCount, ILicense license)
		{
			return DoRemoteFunctionAsync<byte[]>(GetMemberName(nameof(SavePP2)), new object[] { collectorID, startTime, endTime,
									maxSampleCount, license });
		}

		public Task<byte[]> SavePP2(string collectorID, int maxSampleCount, ILicense license)
		{
			return DoRemoteFunctionAsync<byte[]>(GetMemberName(nameof(SavePP2)), new object[] { collectorID, maxSampleCount, license });
		}

		public void SaveCsv(string collectorID, Stream csvDataStream, bool wideFormat = false, string dateFormat = "u", FocusRange focusRange = null)
		{
			throw new InvalidOperationException();
		}
		
		public void CloneStream(int value)
        {
			DoRemoteFunction(GetMemberName(nameof(CloneStream)), new object[]{value});
		}

        /// <summary>
        /// metaUIType is the only argument and selects which settings description comes back.
        /// </summary>
        public IMetaStuff GetSettingMetaUI(string metaUIType)
		{
			return DoRemoteFunction<IMetaStuff>(GetMemberName(nameof(GetSettingMetaUI)), new object[]{ metaUIType});
		}

		public void SaveMetaSettings(MetaSettings settings) {
			DoRemoteFunction(GetMemberName(nameof(SaveMetaSettings)), new object[]{settings});
		}

		public IBaseConfiguration[] GetConfigurations() {
			return DoRemoteFunction<IBaseConfiguration[]>(GetMemberName(nameof(GetConfigurations)), new object[]{});
		}

		public Task<IEnumerable<ClientSentinelInfo>> GetSentinels() {
			return DoRemoteFunctionAsync<IEnumerable<ClientSentinelInfo>>(GetMemberName(nameof(GetSentinels)), new object[]{});
		}

		public Task<int> GetSentinelCount() {
			return DoRemoteFunctionAsync<int>(GetMemberName(nameof(GetSentinelCount)), new object[]{});
		}

		public Task<ClientSentinelInfo> CreateSentinel(string sentinelName) {
			return DoRemoteFunctionAsync<ClientSentinelInfo>(GetMemberName(nameof(CreateSentinel)), new object[]{ sentinelName });
		}

		public Task DeleteSentinel(string sentinelUniqueID) {
			return DoRemoteFunctionAsync(GetMemberName(nameof(DeleteSentinel)), new object[]{ sentinelUniqueID });
		}

		public Task<SentinelInfoWithSessionCounts> GetSentinelInfo(long hubSentinelID) {
			return DoRemoteFunctionAsync<SentinelInfoWithSessionCounts>(GetMemberName(nameof(GetSentinelInfo)),
				new object[]{ hubSentinelID });
		}

		public Task<EntitledAndRunningSessionsResult> GetEntitledAndRunningSessionCountForMagnetosAccount() {
			return DoRemoteFunctionAsync<EntitledAndRunningSessionsResult>(GetMemberName(nameof(GetEntitledAndRunningSessionCountForMagnetosAccount)),
				new object[]{});
		}

		public Task<string> SendSentinelMagicLink(string sentinelUniqueID, string destinationEmail) {
			return DoRemoteFunctionAsync<string>(GetMemberName(nameof(SendSentinelMagicLink)), new object[]{ sentinelUniqueID, destinationEmail });
		}

		public Task<string> TestMagnetoConfiguration(string configUrl) {
			return DoRemoteFunctionAsync<string>(GetMemberName(nameof(TestMagnetoConfiguration)), new object[]{ configUrl });
		}

		public Task<string> TestSentinelConfiguration() {
			return DoRemoteFunctionAsync<string>(GetMemberName(nameof(TestSentinelConfiguration)), new object[]{});
		}

		public ISummary GetAllTargetsSummary()
		{
			return DoRemoteFunction<ISummary>(GetMemberName(nameof(GetAllTargetsSummary)), new object[]{});
		}
		
		/// <summary>
		/// The remote create and the cache insert both happen inside the summaries lock, so
		/// FindSummaryByUniqueID cannot cache the same ID in between. If the UniqueID were already
		/// cached, Dictionary.Add would throw ArgumentException.
		/// </summary>
		public ISummary CreateNewSummary(string name)
		{
			lock (summaries)
			{
				SummaryProxy newSummary = DoRemoteFunction<SummaryProxy>(GetMemberName(nameof(CreateNewSummary)), new object[]{name});
				if (newSummary==null)	// This should never happen...
					return null;
				
				summaries.Add(newSummary.UniqueID, newSummary);	// Must be synchronized with other forms of summary finding.
				return newSummary;
			}
		}
		
		/// <summary>
		/// Same locking and caching as CreateNewSummary, but no name is sent and the remote side
		/// chooses it.
		/// </summary>
		public ISummary CreateNewSummaryAutoNamed()
		{
			lock (summaries)
			{
				SummaryProxy newSummary = DoRemoteFunction<SummaryProxy>(GetMemberName(nameof(CreateNewSummaryAutoNamed)), new object[]{});
				if (newSummary==null)	// This should never happen...
					return null;
				
				summaries.Add(newSummary.UniqueID, newSummary);	// Must be synchronized with other forms of summary finding.
				return newSummary;
			}
		}

		public List<ISummaryDetails> GetAllSummaryDetails()
		{
			return DoRemoteFunction<List<ISummaryDetails>>(GetMemberName(nameof(GetAllSummaryDetails)), new object[]{});
		}

		/// <summary>
		/// The local cache is emptied under the lock first and the remote delete runs after the
		/// lock is released; the cached proxies are dropped from the dictionary without being
		/// disposed here.
		/// </summary>
		public void DeleteAllSummaries()
		{
			lock (summaries)
			{
				summaries.Clear();
			}
			DoRemoteFunction(GetMemberName(nameof(DeleteAllSummaries)), new object[]{});
		}

		public IMetaStuff GetPacketTypeMeta(string genName)
		{
			return DoRemoteFunction<IMetaStuff>(GetMemberName(nameof(GetPacketTypeMeta)), new object[] { genName });
		}

		public MetaSettings GetNewServerConfig()
		{
			return DoRemoteFunction<MetaSettings>(GetMemberName(nameof(GetNewServerConfig)), new object[]{});
		}

		public Task<IHostStatDef[]> GetAllHostStatDefs() {
			return DoRemoteFunctionAsync<IHostStatDef[]>(GetMemberName(nameof(GetAllHostStatDefs)), new object[]{});
		}
		
		public ISquad[] GetAllStoredSquads()
		{
			return DoRemoteFunction<ISquad[]>(GetMemberName(nameof(GetAllStoredSquads)), new object[]{});
		}

		public Task<ISquad[]> GetAllStoredSquadsAsync() {
			return DoRemoteFunctionAsync<ISquad[]>(GetMemberName(nameof(GetAllStoredSquadsAsync)), new object[]{});
		}

		public ISquad GetRunningSquad()
		{
			return DoRemoteFunction<ISquad>(GetMemberName(nameof(GetRunningSquad)), new object[]{});
		}

		public bool IsRunningSquadUsingCustomHostValues() {
			return DoRemoteFunction<bool>(GetMemberName(nameof(IsRunningSquadUsingCustomHostValues)), new object[]{});
		}

		public Task<ISquad> GetRunningSquadAsync() {
			return DoRemoteFunctionAsync<ISquad>(GetMemberName(nameof(GetRunningSquadAsync)), new object[]{});
		}

		public Task<ISquad> StartNewSquad(string description) {
			return DoRemoteFunctionAsync<ISquad>(GetMemberName(nameof(StartNewSquad)), new object[]{ description });
		}

		public void RenameSquad(string description) {
			DoRemoteFunction(GetMemberName(nameof(RenameSquad)), new object[]{ description});
		}

		public Task<OpenSquadResult> OpenSquad(string squadGuid) {
			return DoRemoteFunctionAsync<OpenSquadResult>(GetMemberName(nameof(OpenSquad)), new object[]{ squadGuid });
		}

		public void DeleteSquad(string squadGuid) {
			DoRemoteFunction(GetMemberName(nameof(DeleteSquad)), new object[]{ squadGuid });
		}

		public void RenameOtherSquad(string squadGuid, string description) {
			DoRemoteFunction(GetMemberName(nameof(RenameOtherSquad)), new object[]{ squadGuid, description });
		}

		/// <summary>
		/// The remote delete runs first. If it throws, the method exits before the cache is touched
		/// and the cached proxy stays.
		/// </summary>
		public void DeleteSummary(string summaryUniqueID)
		{
			DoRemoteFunction(GetMemberName(nameof(DeleteSummary)), new object[]{summaryUniqueID});

			lock (summaries)
			{
				if (summaries.ContainsKey(summaryUniqueID))
				{
					summaries.Remove(summaryUniqueID);
				}
			}
		}

		/// <summary>
		/// Cache-first lookup under the summaries lock. A cached, undisposed proxy is returned
		/// directly. A disposed one is removed and then fetched again remotely, just like an ID
		/// that was never cached. The remote call stays inside the lock so summary creation, lookup
		/// and caching are serialized. A null ID returns null because Dictionary would throw on a
		/// null key.
		/// </summary>
		public ISummary FindSummaryByUniqueID(string summaryUniqueID)
		{
			if (summaryUniqueID == null)
			{
				return null;
			}
			
			lock (summaries)
			{
				if (summaries.TryGetValue(summaryUniqueID, out var summaryProxy))
				{
					if (summaryProxy.IsDisposed)
					{
						bool removed = summaries.Remove(summaryUniqueID);
						// won't do no good here to handle a failed removal... would just indicate something else
						// disposed it out from under us but the last item to dereference the object will handle
						// pulling it off the dictionary
					}
					else
					{
						return summaryProxy;
					}
				}

				// we weren't in the cache, or were in cache but turned out to already be disposed

				SummaryProxy newSummary = DoRemoteFunction<SummaryProxy>(GetMemberName(nameof(FindSummaryByUniqueID)), new object[] { summaryUniqueID });
				if (newSummary == null)	// This should never happen...
				{
					return null;
				}

				// The cache key is the requested ID, not newSummary.UniqueID, unlike the two
				// create methods.
				summaries.Add(summaryUniqueID, newSummary);	// Must be synchronized with other forms of summary finding.
				return newSummary;
			}
		}

		public void RenameSummary(string summaryName, string summaryUniqueID)
		{
			DoRemoteFunction(GetMemberName(nameof(RenameSummary)), new object[]{summaryName, summaryUniqueID});
		}

		/// <summary>
		/// blocking defaults to true and is sent with deleteThreshold as the second array element.
		/// </summary>
		public void IncrementAdHocLoadCycles(int deleteThreshold, bool blocking = true)
		{
			DoRemoteFunction(GetMemberName(nameof(IncrementAdHocLoadCycles)), new object[]{deleteThreshold, blocking});
		}

		public ICollectorSessionData[] GetCollectorSessionData() {
			return DoRemoteFunction<ICollectorSessionData[]>(GetMemberName(nameof(GetCollectorSessionData)), new object[]{});
		}
		
		/// <summary>
		/// Closes a locally cached proxy for this ID if it is still open, then always forwards the
		/// close to the remote side.
		/// </summary>
		public void CloseCollector(string collectorID)
		{
			// Check for existing collector
			ICollector existing;
			lock (collectors)
			{
				// The values are scanned by each proxy's own CollectorID instead of being looked
				// up by key. Only lookups that ran to completion are considered, so reading
				// Task.Result here neither blocks nor throws, and lookups still in flight are
				// skipped.
				existing = collectors.Values.Where(aq => aq.Task.Status == TaskStatus.RanToCompletion).
				                   Where(aq => aq.Task.Result.CollectorID == collectorID).
				                   FirstOrDefault()?.Task.Result;
			}

			// With no cached proxy the status defaults to Closed, so the local close is skipped;
			// the lock is already released, so GetStatus and Close run without holding it.
			CollectorStatus status = (CollectorStatus) (existing?.GetStatus() ?? CollectorStatus.Closed);
			if (existing != null && status != CollectorStatus.Closed && status != CollectorStatus.Closing)
			{
				// Close is passed false here, unlike the true passed in CloseCollectors.
				existing.Close(false);
			}

			// Sent whether or not a local proxy was found or closed.
			DoRemoteFunction(GetMemberName(nameof(CloseCollector)), new object[]{ collectorID });
		}
		
		public void CloseDownSquad()
		{
			DoRemoteFunction(GetMemberName(nameof(CloseDownSquad)), new object[] { });
		}
		
		/// <summary>
		/// Takes a snapshot of every finished collector lookup under the lock, closes each open one
		/// outside the lock, then forwards CloseCollectors remotely.
		/// </summary>
		public void CloseCollectors()
		{
			ICollector[] temp;
			lock (collectors)
			{
				// Copying to an array lets the loop below run without the lock, so other threads
				// can still use the cache while each Close call is made.
				temp = collectors.Values.Where(fa => (fa.Task.Status == TaskStatus.RanToCompletion)).
				         Select(ec => ec.Task.Result).ToArray();
			}
			
			foreach (var collector in temp)
			{
				// A null entry in the snapshot is treated as Closed by the null-conditional and
				// skipped.
				CollectorStatus status = (CollectorStatus) (collector?.GetStatus() ?? CollectorStatus.Closed);
				if (status != CollectorStatus.Closed && status != CollectorStatus.Closing)
				{
					// will not block; so the true state of the collectors won't be reflected
					// until later
					collector.Close(true);
				}
			}

			// Sent after all local close requests have been issued, which with Close(true) does
			// not mean the collectors have finished closing.
			DoRemoteFunction(GetMemberName(nameof(CloseCollectors)), new object[]{});
		}

		public IProgressInfo GetAggregationProcessInfo()
		{
			return DoRemoteFunction<IProgressInfo>(GetMemberName(nameof(GetAggregationProcessInfo)), new object[]{});
		}

		public void PauseAllRunningCollectors()
		{
			DoRemoteFunction(GetMemberName(nameof(PauseAllRunningCollectors)), new object[]{});
		}

		public IBaseConfiguration GetConfiguration(string configID)
		{
			return DoRemoteFunction<IBaseConfiguration>(GetMemberName(nameof(GetConfiguration)), new object[]{configID});
		}
		
		public string GetDefaultConfigID()
		{
			return DoRemoteFunction<string>(GetMemberName(nameof(GetDefaultConfigID)), new object[]{});
		}
		
		public TimeSpan GetDefaultTraceInterval()
		{
			return DoRemoteFunction<TimeSpan>(GetMemberName(nameof(GetDefaultTraceInterval)), new object[]{});
		}
		
		/// <summary>
		/// The three values keep parameter order: summary ID, collector ID, then the integer host
		/// ID.
		/// </summary>
		public void AddHostToSummary(string summaryUniqueID, string collectorID, int hostID)
		{
			DoRemoteFunction(GetMemberName(nameof(AddHostToSummary)), new object[]{summaryUniqueID, collectorID, hostID});
		}

		public string GetServerVersion()
		{
			return DoRemoteFunction<string>(GetMemberName(nameof(GetServerVersion)), new object[]{});
		}

		public string[] GetDatabaseIntegrity()
		{
			return DoRemoteFunction<string[]>(GetMemberName(nameof(GetDatabaseIntegrity)), new object[]{});
		}
		
		/// <summary>
		/// The exception object itself is placed in the argument array and sent to the remote side,
		/// which builds the bundle.
		/// </summary>
		public ExceptionBundle CreateSupportTicketExceptionBundle(Exception ex)
		{
			return DoRemoteFunction<ExceptionBundle>(GetMemberName(nameof(CreateSupportTicketExceptionBundle)), new object[]{ex});
		}

		public bool ProcessResource(string value)
		{
			return DoRemoteFunction<bool>(GetMemberName(nameof(ProcessResource)), new object[]{value});
		}
		
		public void StartFlexMigration(bool bEnabled)
		{
			DoRemoteFunction(GetMemberName(nameof(StartFlexMigration)), new object[]{bEnabled});
		}
		
		public byte[] GetMasterDataFileCopy()
		{
			return DoRemoteFunction<byte[]>(GetMemberName(nameof(GetMasterDataFileCopy)), new object[]{});
		}
		
		/// <summary>
		/// The nullable return type lets the remote side report no size as null, so callers need to
		/// check HasValue before using it.
		/// </summary>
		public long? GetLegacySessionFileSize()
		{
			return DoRemoteFunction<long?>(GetMemberName(nameof(GetLegacySessionFileSize)), new object[]{});
		}

		public bool SendSentinelSupportTicketMessage(long sentinelID)
		{
			return DoRemoteFunction<bool>(GetMemberName(nameof(SendSentinelSupportTicketMessage)), new object[]{sentinelID});
		}

		public Task CheckStatusAndUpdateCloudConnectTraceBar()
		{
			return DoRemoteFunctionAsync(GetMemberName(nameof(CheckStatusAndUpdateCloudConnectTraceBar)), new object[]{});
		}

		/// <summary>
		/// Returns whatever array the remote call yields; nothing is cached locally, unlike
		/// collectors and summaries.
		/// </summary>
		public ICloudConnectSessionInfo[] GetCloudConnectSessionInfos() {
			return DoRemoteFunction<ICloudConnectSessionInfo[]>(GetMemberName(nameof(GetCloudConnectSessionInfos)), new object[]{});
		}

		public ISessionSnapshot GetStoredSessionSnapshot(string sessionID)
		{
			return DoRemoteFunction<ISessionSnapshot>(GetMemberName(nameof(GetStoredSessionSnapshot)), new object[]{sessionID});
		}
    }
}
