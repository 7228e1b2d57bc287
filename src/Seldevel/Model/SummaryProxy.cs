using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Remoting;
using CoreLib;
using Seldevel.Controller;
using Seldevel.Model;

namespace Seldevel.Model
{
    /// <summary>
    /// Stores information about hosts associated with a summary (TraceSummary) object.
    /// </summary>
    [ConstructClass(ConstructType.Proxy)]
    public class SummaryProxy : Remotable, ISummary, IDisposable
    {
        /// <summary>
        /// Each event is forwarded to the remote object under the name the server object gives it; add and
        /// remove must use the same name, or an unsubscribe leaves the remote handler attached.
        /// </summary>
        public event TargetHostChangedEventHandler TargetHostChanged
        {
            add { base.SubscribeEvent(value, "TargetHostChanged"); }
            remove { base.UnsubscribeEvent(value, "TargetHostChanged"); }
        }
        public event ConfigurationChangedEventHandler CollectorConfigurationChanged
        {
            add { base.SubscribeEvent(value, "CollectorConfigurationChanged"); }
            remove { base.UnsubscribeEvent(value, "CollectorConfigurationChanged"); }
        }
        public event TraceIntervalChangedEventHandler CollectorTraceIntervalChanged
        {
            add { base.SubscribeEvent(value, "CollectorTraceIntervalChanged"); }
            remove { base.UnsubscribeEvent(value, "CollectorTraceIntervalChanged"); }
        }
        public event ContextManager CollectorStatusChanged
        {
            add { base.SubscribeEvent(value, "CollectorStatusChanged"); }
            remove { base.UnsubscribeEvent(value, "CollectorStatusChanged"); }
        }
        public event TraceHopEventHandler TraceHopEvent
        {
            add { base.SubscribeEvent(value, "TraceHopEvent"); }
            remove { base.UnsubscribeEvent(value, "TraceHopEvent"); }
        }
        public event HostNameChangedEventHandler HostNameResolved
        {
            add { base.SubscribeEvent(value, "HostNameResolved"); }
            remove { base.UnsubscribeEvent(value, "HostNameResolved"); }
        }
        public event ServerTable SummaryChanged
        {
            add { base.SubscribeEvent(value, "SummaryChanged"); }
            remove { base.UnsubscribeEvent(value, "SummaryChanged"); }
        }
        public event PluginList SummaryRenamed
        {
            add { base.SubscribeEvent(value, "SummaryRenamed"); }
            remove { base.UnsubscribeEvent(value, "SummaryRenamed"); }
        }

        /// <summary>
        /// These fields hold local copies only; apart from Name, changing them sends nothing to the
        /// remote side.
        /// </summary>
        bool isAllTargets_;
        string uniqueName_;
        /// <summary>
        /// Starts as an empty list so Hosts is never null on a freshly built proxy, though the
        /// setter accepts null.
        /// </summary>
        List<ISummaryItem> hosts_ = new List<ISummaryItem>();
        string name_;
        int dbID_;
        string cfgID_;

        public SummaryProxy()
        {
        }

        /// <summary>
        /// Hosts in trace summary.
        /// </summary>
        public List<ISummaryItem> Hosts
        {
            get { return hosts_; }
            set { hosts_ = value; }
        }

        /// <summary>
        /// Specifies whether summary targets all hosts.
        /// </summary>
        public bool IsAllTargets
        {
            get { return isAllTargets_; }
            set { isAllTargets_ = value; }
        }

        /// <summary>
        /// Universally unique identifier for summary. Used instead of DBID when saving
        /// user settings. DBID is only unique within a specific database file, so we
        /// have to allow for the possibility that different users have different
        /// databases or database IDs assigned.
        /// </summary>
        public string UniqueID
        {
            get { return uniqueName_; }
            set { uniqueName_ = value; }
        }

        /// <summary>
        /// Adds host to summary.
        /// </summary>
        /// <param name="collectorID">Collector to which add host.</param>
        /// <param name="hostID">Host's ID.</param>
        public void AddHost(string collectorID, int hostID)
        {
            // Only forwarded to the remote object; the local Hosts list is not updated here.
            base.DoRemoteFunction("AddHost", 
                collectorID, hostID);
        }

        /// <summary>
        /// Removes host from summary.
        /// </summary>
        /// <param name="collectorID">Collector from which to remove host.</param>
        /// <param name="hostID">Host's ID.</param>
        public void RemoveHost(string collectorID, int hostID)
        {
            // Like AddHost, this does not touch the local Hosts list.
            base.DoRemoteFunction("RemoveHost",
                collectorID, hostID);
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public void SearchProcess()
        { /* Nothing to do for proxies */ }

        /// <summary>
        /// Name of summary.
        /// </summary>
        public string Name
        {
            get { return name_; }
            // Routed through SetName so that a rename also reaches the remote object.
            set { SetName(value); }
        }

        /// <summary>
        /// Database ID of summary.
        /// </summary>
        public int DbID
        {
            get { return dbID_; }
            set { dbID_ = value; }
        }

        /// <summary>
        /// Path of summary configuration file, if any.
        /// </summary>
        public string ConfigurationID
        {
            get { return cfgID_; }
            set { cfgID_ = value; }
        }

        /// <summary>
        /// Renames the summary.
        /// </summary>
        /// <param name="newName">New name.</param>
        public void SetName(string newName)
        {
            // Only if name has changed.
            if (newName != name_)
            {
                // The local name is stored before the remote call, so it stays changed even if the
                // remote call throws.
                name_ = newName;

                // Proxy objects do nothing if Transport is null, so
                // avoid the overhead of calling the method.
                if (Transport != null)
                {
                    base.DoRemoteFunction("SetName", newName);
                }
            }
        }

        /// <summary>
        /// Removes all hosts from server instance in given session.
        /// </summary>
        /// <param name="sessionID">ID of session to manipulate.</param>
        public void RemoveAllHostsFromSession(string sessionID)
        {
            // Acts on the server instance only; the local Hosts list is left as is.
            base.DoRemoteFunction("RemoveAllHostsFromSession",
                sessionID);
        }

        /// <summary>
        /// Returns TRUE if any host in collection requires that complete list of
        /// trace data be kept available in memory, or FALSE otherwise. Hosts can
        /// require complete data aggregation if user changes the aggregation
        /// options at any time while a trace is running.
        /// </summary>
        /// <returns>TRUE if any host in collection requires that complete list of
        /// trace data be kept available in memory, or FALSE otherwise.</returns>
        /// <remarks>
        /// This method helps to optimize trace observer performance and memory
        /// requirements.
        /// </remarks>
        public bool AnyRequireEntireDataAggregation()
        {
            // Every call is a remote round trip, so callers in tight loops should cache the
            // result.
            return base.DoRemoteFunction<bool>("AnyRequireEntireDataAggregation");
        }

        /// <summary>
        /// Sets the configuration for collectors created by the summary on the server; the local
        /// ConfigurationID is left as is.
        /// </summary>
        public System.Threading.Tasks.Task SetConfigIDAsync(string configID)
        {
            return base.DoRemoteFunctionAsync("SetConfigIDAsync", configID);
        }

        /// <summary>
        /// Converts from TraceSummary to TraceSummaryProxy.
        /// </summary>
        /// <param name="summary">Summary to convert</param>
        /// <returns>Converted summary.</returns>
        public static implicit operator SummaryProxy(RegistryEditor summary)
        {
            // Copies Hosts into a new list so that later changes to the source summary's list do
            // not show through the proxy. Sets the backing fields for name_ directly so no remote
            // SetName call is made during conversion.
            return new SummaryProxy()
            {
                ContractID = ((RemotableBase)summary).ContractID,
                IsAllTargets = summary.IsAllTargets,
                Hosts = new List<ISummaryItem>(summary.Hosts), 
                name_ = summary.Name,
                uniqueName_ = summary.UniqueID,
                dbID_ = summary.DbID,
                cfgID_ = summary.ConfigurationID
            };
        }

        /// <summary>
        /// Converts from TraceSummaryProxy to TraceSummary.
        /// </summary>
        /// <param name="license">Summary to convert</param>
        /// <returns>Always null.</returns>
        public static implicit operator RegistryEditor (SummaryProxy license)
        {
            // Always returns null, so converting a proxy back never yields a usable object;
            // callers must check for null.
            return null;
        }

        // Need this to keep connection status color of target node showing connected when we
        // actually connect to a remote service for the first time -- since the remote service's
        // version of the summary does not have this UniqueID set. Only the UniqueID and DBID
        // of a summary are used in the server (remote service); the rest is garbage. If it
        // isn't the same summary the local GUI application ID never gets set to show the
        // connected color.
        string ISummary.ContractID
        {
            get
            {
                return base.ContractID;
            }
            set
            {
                base.ContractID = value;
            }
        }
    }
}
