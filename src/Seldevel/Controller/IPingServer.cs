/*
 * Declares the server facade over collectors and sessions. It creates traces locally or on a
 * Sentinel, and loads, saves, exports, deletes and lists stored sessions. It also manages squads,
 * summaries, settings and Magneto or Sentinel cloud connections, with events for collector status,
 * persistence, squads, summaries and connection state. Collectors are reached by string collector
 * ID, and GetCollectorIDBySessionID maps a session ID onto that key. The interface extends
 * IDisposable, and many calls come in blocking and Task-returning pairs.
 */
namespace Seldevel.Controller
{
    using Seldevel.Alerts;
    using Seldevel.Model;
    using Seldevel.Settings;
    using MagHubShared;
    using Remoting;
    using Seldevel.ExceptionManagement;
    using Seldevel.Licensing;
    using Seldevel.Persistence;
    using CoreLib;
    using System;
    using System.IO;
    using System.Net;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using Common;

    public interface IPingServer : IDisposable
    {
        // Events
        event CollectorStatusEventHandler CollectionStatusEvent;
        event SettingsChangedEventHandler SettingsChangedEvent;
        event PersistenceStateUpdated SessionPersistenceUpdated;
        event SquadListUpdated SquadListUpdated;
        event SquadStartedRunningEvent SquadStartedRunning;
        event SummaryEvent SummaryListUpdated;
        /// <summary>
        /// Pairs with GetAggregationProcessInfo, which returns an IProgressInfo that callers can
        /// poll.
        /// </summary>
        event AggregationProcessStateChanged AggregationProcessStateChanged;

        // MagHub UI events
        event MagnetoClientStateChanged MagnetoClientChanged;
        event MagnetoConnectionChanged MagnetoConnectionChanged;
        event SentinelConnectionChanged SentinelConnectionChanged;
        event MagnetoSentinelOnlineStatusChanged MagnetoSentinelOnlineStatusChanged;
        event SentinelOfflineNotificationChanged SentinelOfflineNotification;
        /// <summary>
        /// The event name differs from its delegate type, PacketProtocolUpdate; subscribers attach
        /// by the event name.
        /// </summary>
        event PacketProtocolUpdate MagHubProtocolConfigured;
        event MagnetoClientConnectionChanged MagnetoClientConnectionChanged;
        event SentinelClientConnectionChanged SentinelClientConnectionChanged;
        event SentinelLndDeviceDataReceived SentinelLndDeviceDataReceived;
        event MessageNeedsDisplayed MagHubMessageNeedsDisplayed;

        // CloudConnect UI events
        event CloudConnectEnabledChanged CloudConnectEnabled;
        event AgentEnablementChanged AgentEnablementChanged;
        event CloudConnectExceptionEventHandler CloudConnectExceptionEvent;

        event SessionRefusedEventHandler SessionRefusedEvent;
        event VersionUpdateEvent VersionUpdateEvent;
        event CloudConnectConfigChangedEvent CloudConnectConfigChangedEvent;
        event CloudConnectMessageEvent CloudConnectMessageEvent;
        event CloudConnectStatusBarEvent CloudConnectStatusBarEvent;
        event CloudConnectDeactivated CloudConnectDeactivated;

        // Methods
        IProgressInfo GetAggregationProcessInfo();
        void ThrowTextException();
        bool IsPersistenceInitialized();

        Task<string> GetNewAgentConfigLink();
        ICloudConnectSessionInfo[] GetCloudConnectSessionInfos();
        Task<ISentinelConnectionInfo> GetSentinelConnectionInfo();
        Task<IMagnetoConnectionInfo> GetMagnetoConnectionInfo();
        Task<bool> IsMagnetoEnabledAsync();
        /// <summary>
        /// The blocking forms are kept beside the Task forms, and the Obsolete attribute makes the
        /// compiler warn at each call to them.
        /// </summary>
        [Obsolete("Use async variant of this function")]
        bool IsMagnetoEnabled();
        Task<bool> IsSentinelEnabledAsync();
        [Obsolete("Use async variant of this function")]
        bool IsSentinelEnabled();

        Task<bool> TestCloudConnectConnection();
        /// <summary>
        /// Each discovery switch is a separate bool, so any mix of ARP, SSDP, subnet ping and
        /// Zeroconf can be requested; requestGuid is passed again to StopLndOnSentinel.
        /// </summary>
        Task<bool> StartLndOnSentinel(long sentinelID, string requestGuid, bool useArp, bool useSsdp, bool useSubnetping, bool useZeroconf);
        Task<bool> StopLndOnSentinel(long sentinelID, string requestGuid);
        /// <summary>
        /// Keeps the sentinel's discovery runs for this engine going; a run not kept alive stops on
        /// its own after a while.
        /// </summary>
        Task KeepSentinelLndAlive(long sentinelID);
        void UseMagHubConfigUrl(string url);

        string LoadSession(string sessionID);

        /// <summary>
        /// CreateNewTrace and CreateNewTraceAsync share one parameter list. The Sentinel form drops
        /// the IP, hostname, new session ID and autoStart, and adds a long sentinel ID and
        /// waitForFirstTrace.
        /// </summary>
        string CreateNewTrace(string targetDescription, IPAddress targetIP, string targetHostname, string configID, TimeSpan traceInterval, string newSessionID, bool autoStart);
        Task<string> CreateNewTraceAsync(string targetDescription, IPAddress targetIP, string targetHostname, string configID, TimeSpan traceInterval, string newSessionID, bool autoStart);
        Task<string> CreateNewTraceOnSentinel(string targetDescription, string configID, TimeSpan traceInterval, long sentinelID, bool waitForFirstTrace);

        string GetCustomDataFolder();
        /// <summary>
        /// Collectors are keyed by string ID; ContainsCollectorKey can test a key, and
        /// GetCollectorIDBySessionID turns a session ID into such a key.
        /// </summary>
        ICollector GetCollectorByID(string collectorID);
        Task<ICollector> GetCollectorByIDAsync(string collectorID);
        string GetCollectorIDBySessionID(string sessionID);
        bool ContainsCollectorKey(string collectorID);
        bool HasAnyCollectors();
        int CollectorCount();
        String[] GetDatabaseIntegrity();
        void CloseCollector(string collectorID);
        int RunningCollectorCount();
        string[] GetRunningCollectorsIDs();
        void PauseAllRunningCollectors();
        ICollectorSessionData[] GetCollectorSessionData();
        IProgressInfo CreateProgressInfo();

        /// <summary>
        /// LoadPP2 takes raw file bytes while LoadPPSample takes a file path; both take a loaderID,
        /// and bWorkspace defaults to false.
        /// </summary>
        string LoadPP2(byte[] fileBytes, string loaderID, int numOfSamples, bool importToDB, string newCollectorID, string targetDescription, bool bWorkspace = false);
        string LoadPPSample(string filePath, string loaderID);
        /// <summary>
        /// SavePP2 bounds its output by a time window and maxSampleCount, takes an ILicense and
        /// returns the bytes through a Task.
        /// </summary>
        Task<byte[]> SavePP2(string collectorID, DateTime startTime, DateTime endTime, int maxSampleCount, ILicense license);
        /// <summary>
        /// SaveCsv writes into a stream the caller passes in. By default it uses the narrow format,
        /// the "u" universal sortable date format and no focus range.
        /// </summary>
        void SaveCsv(string collectorID, Stream csvDataStream, bool wideFormat = false, string dateFormat = "u", FocusRange focusRange = null);

        // AdHoc stuff
        void CloseAdHocsSessions();
        string DeleteSession(string sessionID);
        Task<string> DeleteSessionAsync(string sessionID);
        ISessionSnapshot[] GetAllStoredSessions();
        Task<ISessionSnapshot[]> GetAllStoredSessionsAsync();
        long GetSampleCountForSession(string sessionID);
        Task<ISessionSnapshot[]> GetUnloadedMagnetoSessions();

        ISquad[] GetAllStoredSquads();
        Task<ISquad[]> GetAllStoredSquadsAsync();
        ISquad GetRunningSquad();
        bool IsRunningSquadUsingCustomHostValues();
        Task<ISquad> GetRunningSquadAsync();
        /// <summary>
        /// IncrementAdHocLoadCycles takes a deleteThreshold and blocks unless blocking is passed as
        /// false.
        /// </summary>
        void IncrementAdHocLoadCycles(int deleteThreshold, bool blocking = true);
        Task<ISquad> StartNewSquad(string description);
        /// <summary>
        /// RenameSquad takes no squad GUID, unlike RenameOtherSquad, which names its squad by GUID
        /// string.
        /// </summary>
        void RenameSquad(string description);
        void RenameOtherSquad(string squadGuid, string description);
        Task<OpenSquadResult> OpenSquad(string squadGuid);
        void DeleteSquad(string squadGuid);

        /// <summary>
        /// Four MetaUI members are marked Obsolete, so every use of them draws a compiler warning.
        /// </summary>
        [Obsolete("MetaUI should not be used, settings names need to change")]
        IMetaStuff GetSettingMetaUI(string metaUIType);

        [Obsolete("MetaUI should not be used, settings names need to change")]
        MetaUI.MetaSettings GetNewServerConfig();

        [Obsolete("MetaUI should not be used, settings names need to change")]
        IMetaStuff GetPacketTypeMeta(string genName);
        
        [Obsolete("MetaUI should not be used, settings names need to change")]
        void SaveMetaSettings(MetaUI.MetaSettings settings);
        
        /// <summary>
        /// 'Config' renamed to 'Settings'
        /// </summary>
        IBaseConfiguration[] GetConfigurations();
        /// <summary>
        /// Every Sentinel management call here returns a Task. Deletion takes a unique string ID,
        /// while GetSentinelInfo takes a long hub ID.
        /// </summary>
        Task<IEnumerable<ClientSentinelInfo>> GetSentinels();
        Task<int> GetSentinelCount();
        Task<ClientSentinelInfo> CreateSentinel(string sentinelName);
        Task DeleteSentinel(string sentinelUniqueID);
        Task<SentinelInfoWithSessionCounts> GetSentinelInfo(long hubSentinelID);
        Task<EntitledAndRunningSessionsResult> GetEntitledAndRunningSessionCountForMagnetosAccount();

        Task UpdateAgentFromConfig(CloudConnectAgentConfig config);
        Task<string> EnableMagnetoFromLicense(string magnetoName);
        Task<string> GetSentinelConfigLink(string sentinelUniqueId);
        Task<string> SendSentinelMagicLink(string sentinelUniqueID, string destinationEmail);
        Task<string> TestMagnetoConfiguration(string configUrl);
        Task<string> TestSentinelConfiguration();
        
        Task<string> GetAutoSentinelConfigLink();
        /// <summary>
        /// GetAgentConfigSettings returns a CloudConnectAgentConfig synchronously, while
        /// UpdateAgentFromConfig takes one and returns a Task.
        /// </summary>
        CloudConnectAgentConfig GetAgentConfigSettings();
        void ClearCloudConnectConfig();
        Task<string> SendSentinelAutoConfigLink(string destinationEmail);

        void CloseCollectors();
        void CloseDownSquad();
        IBaseConfiguration GetConfiguration(string configID);
        string GetDefaultConfigID();
        TimeSpan GetDefaultTraceInterval();

        Task<IHostStatDef[]> GetAllHostStatDefs();
        ISummary GetAllTargetsSummary();
        ISummary CreateNewSummary(string description);
        ISummary CreateNewSummaryAutoNamed();
        
        // When asking for all summaries, uniqueID + details are the only things available
        List<ISummaryDetails> GetAllSummaryDetails();

        /// <summary>
        /// Summaries are addressed by unique ID string. RenameSummary takes the new name first and
        /// the ID second, and AddHostToSummary names the host by collector ID plus host ID.
        /// </summary>
        ISummary FindSummaryByUniqueID(string summaryUniqueID);
        void AddHostToSummary(string summaryUniqueID, string collectorID, int hostID);
        void DeleteSummary(string summaryUniqueID);
        void DeleteAllSummaries();
        void RenameSummary(string summaryName, string summaryUniqueID);

        bool HasStoredSessions();
        string GetServerVersion();
        /// <summary>
        /// ex defaults to null, so a bundle can be built without passing an exception.
        /// </summary>
        ExceptionBundle CreateSupportTicketExceptionBundle(Exception ex = null);
        void StartFlexMigration(bool bEnabled);
        byte[] GetMasterDataFileCopy();
        /// <summary>
        /// The nullable long lets the result be null as well as a size.
        /// </summary>
        long? GetLegacySessionFileSize();
        bool SendSentinelSupportTicketMessage(long sentinelID);
        Task CheckStatusAndUpdateCloudConnectTraceBar();
        ISessionSnapshot GetStoredSessionSnapshot(string sessionID);
    }
}
