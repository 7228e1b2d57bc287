/*
 * Declares what one trace session collector offers: events for status, persistence, DNS mode,
 * comment, host, configuration, interval and route changes; identity properties; and lifecycle
 * calls that return a CollectorStatus. It also covers host lookup, renaming and custom values,
 * plus queries for stats, samples and data buckets over time windows. Many getters come in pairs,
 * one blocking and one returning a Task.
 */
namespace Seldevel.Controller
{
    using Seldevel.Model;
    using Seldevel.Persistence;
    using CoreLib;
    using MagHubShared;
    using Newtonsoft.Json.Linq;

    using System;
    using System.Net;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Common;

    public interface ICollector
    {
        // Events
        event HostHasAlertChangedEventHandler HostHasAlertChanged;
        event TraceHopEventHandler TraceHopEvent;
        event CollectorStatusEventHandler StatusChanged;
        event PersistenceModeChangedEventHandler PersistenceModeChanged;
        event DynamicDnsModeChangedEventHandler DynamicDnsModeChanged;
        event CommentsChangedEventHandler CommentsChanged;
        event HostNameChangedEventHandler HostNameChanged;
        event ConfigurationChangedEventHandler ConfigurationChanged;
        event TraceIntervalChangedEventHandler TraceIntervalChanged;
        event FinalHopOnlyChangedEventHandler FinalHopOnlyChanged;
        event TargetHostChangedEventHandler TargetHostChanged;
        event CustomColumnChangedEventHandler CustomColumnChanged;

        // Properties
        IHost TargetHost { get; }  // The original target to trace
        string CollectorID { get; }
        string SessionID { get; }
        string SentinelID { get; }
        long HubSentinelID { get; }
        string OriginalTarget { get; }
        DateTime FirstStartedAt { get; }
        bool IsTracingFullRoute { get; }
        
        // Public API
        Task<SessionPersistenceMode> GetPersistenceModeAsync();
        SessionPersistenceMode GetPersistenceMode();
        /// <summary>
        /// SetPersistenceMode returns a Task while SetDynamicDnsMode returns void, so only the
        /// persistence change can be awaited.
        /// </summary>
        Task SetPersistenceMode(SessionPersistenceMode newMode);
        void SetDynamicDnsMode(DynamicDnsMode newMode);
        bool IsTracingToFullRoute();
        bool HostHasAlert(int hostID);
        void SetHostHasAlert(int hostID, bool hasAlert);
        CollectorStatus GetStatus();
        Task<CollectorStatus> GetStatusAsync();

        string GetSentinelName();
        Task<string> GetSentinelNameAsync();
        /// <summary>
        /// Close, Start, Pause and AdminAppropriation each return a CollectorStatus value rather
        /// than void.
        /// </summary>
        CollectorStatus Close(bool allCollectorsClosing);
        CollectorStatus Start();
        CollectorStatus Pause();
        CollectorStatus AdminAppropriation(bool disable);
        IList<IComment> GetComments();
        /// <summary>
        /// UpdateComment takes a comment with a CommentAction and hands back an IComment.
        /// </summary>
        IComment UpdateComment(IComment comment, CommentAction action);
        string GetOriginalTargetWithAlias();
        IHost GetTargetHost();
        IHost GetHost(int hostID);
        /// <summary>
        /// FindHostByIP yields an int host ID rather than an IHost; GetHost takes that same int
        /// type to return the host object.
        /// </summary>
        int FindHostByIP(IPAddress ip);
        IHost[] GetHosts(int[] hostIDs);
        string GetConfigurationName();
        Task<string> GetConfigurationNameAsync();
        void SetConfiguration(string configID);
        /// <summary>
        /// The comment parameter defaults to null, so a route adjustment can be requested without a
        /// comment token.
        /// </summary>
        void AdjustRoute(bool showFullRoute, CommentToken comment  = null);
        string GetConfigurationID();
        Task<string> GetConfigurationIDAsync();
        void SetTraceInterval(TimeSpan interval);
        Task<TimeSpan> GetTraceIntervalAsync();
        TimeSpan GetTraceInterval();
        bool RequiresEntireDataAggregation();
        IDateTimeRange GetDataTemporals();
        /// <summary>
        /// The window is given by startTime and endTime, widened by extraSamplesBefore and capped
        /// by maxSamplesToLoad, all as separate arguments.
        /// </summary>
        void EnsureSampleRangeLoaded(DateTime startTime, DateTime endTime, int extraSamplesBefore, int maxSamplesToLoad);
        float GetTargetHostAverageLatency(DateTime startTime, DateTime endTime);
        bool HasBeenPersisted();
        /// <summary>
        /// GetTraceStatsByHostIDs takes a list of host IDs; GetTraceStats takes the same time
        /// window and stat definition IDs without a host list.
        /// </summary>
        IRouteHostStats GetTraceStatsByHostIDs(int[] hostIDs, DateTime startDatime, DateTime endDatime, int[] StatDefIDs);
        IRouteHostStats GetTraceStats(DateTime startDatime, DateTime endDatime, int[] StatDefIDs);

        // Run time
        void PersistEntities(string progressLoaderID);
        /// <summary>
        /// ticksPerPoint is a long count of DateTime ticks, each 100 nanoseconds, so one point per
        /// minute is 600000000 ticks.
        /// </summary>
        IDataPointBuckets GetDataPointBuckets(int hostID, DateTime startTime, DateTime endTime, long ticksPerPoint, bool includeJitter);
        IComment GetComment(DateTime date, double maxDiffMinutes);
        IHostEvents GetHostEvents(int hostID);
        void ReResolveDnsName(int hostID);
        void RenameHost(int hostID, string newName);
        void SetCustomValue(int hostID, string key, string val);
        string GetCustomValue(int hostID, string key);

        /// <summary>
        /// UINotice is an Action&lt;string&gt; event, so handlers receive only a text notice.
        /// </summary>
        event Action<string> UINotice;

        // used for nothing but a quick hack to drop the .csv for people who thought csv wasn't working...
        string GetCsvString(bool wideFormat, string dateFormat, long focusDateStart, long focusDateEnd);
        /// <summary>
        /// progressInfo defaults to null, so aggregation can be called without supplying a progress
        /// object.
        /// </summary>
        void ProcessSampleSetAggregation(ProgressInfo progressInfo = null);

        /// <summary>
        /// The same RequiresResetToStart value also appears as a member of IRemoteCollector.
        /// </summary>
        bool RequiresResetToStart { get; }
        bool IsUsingCustomColumnValues();
    }
}
