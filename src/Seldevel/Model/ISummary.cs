namespace Seldevel.Model
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Remoting;
    using CoreLib;

    /// <summary>
    /// A summary groups hosts of several collectors and relays their events. The server object
    /// is reached through its ContractID.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface ISummary : IDisposable
    {
        event TraceHopEventHandler TraceHopEvent;
        event HostNameChangedEventHandler HostNameResolved;
        event TargetHostChangedEventHandler TargetHostChanged;
        event ServerTable SummaryChanged;
        event PluginList SummaryRenamed;
        event ConfigurationChangedEventHandler CollectorConfigurationChanged;
        event ContextManager CollectorStatusChanged;

        [Member(1)]
        string ContractID { get; set; }

        [Member(2)]
        string UniqueID { get; set; }

        [Member(3)]
        string Name { get; set; }

        [Member(4)]
        bool IsAllTargets { get; set; }

        [Member(5)]
        List<ISummaryItem> Hosts { get; set; }

        [Member(6)]
        string ConfigurationID { get; set; }

        void AddHost(string collectorID, int hostID);
        void RemoveHost(string collectorID, int hostID);
        void RemoveAllHostsFromSession(string sessionID);
        bool AnyRequireEntireDataAggregation();
        Task SetConfigIDAsync(string configID);
    }
}
