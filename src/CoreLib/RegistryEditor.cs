using Remoting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// Class that provides a central view into all hosts being managed by a HostManager.
    /// </summary>
    [HasSurrogateType(typeof(SummaryProxy))]
    public class RegistryEditor : RemotableService, ISummary, IDisposable
    {
        /// <summary>
        /// Collection of HostOverview to store host related information.
        /// </summary>
        private readonly List<ActivatorType> hosts = new List<ActivatorType>();

        /// <summary>
        /// Parent HostManager object this summary is associated with.
        /// </summary>
        private PingServer hostManager;

        /// <summary>
        /// Whether this summary is for all targets monitored by the associated HostManager
        /// or not.
        /// </summary>
        private bool allTargets;

        /// <summary>
        /// Unique ID for this summary.
        /// </summary>
        private string uniqueID;

        /// <summary>
        /// Database ID for this summary.
        /// </summary>
        private int dbID;

        /// <summary>
        /// User-specified name of this summary.
        /// </summary>
        private string name;

        /// <summary>
        /// ID used by HostManager for grouping several collections under one name.
        /// </summary>
        private string configurationID;

        /// <summary>
        /// Raised when data is available from one of the collectors used by HostManager.
        /// </summary>
        private TraceHopEventHandler traceHopEvent;

        /// <summary>
        /// Raised when the name of a device is resolved.
        /// </summary>
        private HostNameChangedEventHandler hostNameResolved;

        /// <summary>
        /// Raised when the target/IP address of a collector changes.
        /// </summary>
        private TargetHostChangedEventHandler targetHostChanged;

        /// <summary>
        /// Raised when the status of the summary object changes.
        /// </summary>
        private ServerTable summaryChanged;

        /// <summary>
        /// Raised when the name of a summary object changes.
        /// </summary>
        private PluginList summaryRenamed;

        /// <summary>
        /// Raised when the configuration of a collector changes.
        /// </summary>
        private ConfigurationChangedEventHandler collectorConfigurationChanged;

        /// <summary>
        /// Raised when the status of a collector changes.
        /// </summary>
        private ContextManager collectorStatusChanged;

        /// <summary>
        /// Raised when the trace interval/timeout of a collector changes.
        /// </summary>
        private TraceIntervalChangedEventHandler collectorTraceIntervalChanged;
        /// <summary>
        /// Initializes a new instance of the this class.  The newly created
        /// instance will contain information about all targets managed by the
        /// specified host manager if the allTargets parameter is true.
        /// </summary>
        /// <param name="hostManager">Host manager containing the targets.</param>
        /// <param name="allTargets">Flag indicating whether this summary is for all
        /// targets monitored by the specified host manager.</param>
        public RegistryEditor(PingServer hostManager, bool allTargets, Remoting.IServerTransport transport, string name, string uniqueID)
            : base(transport, EditorOptions.RegisterCommand(74224), false)
        {

            // The host manager is kept for collector and session lookups and for unsubscribing in
            // Dispose.
            this.hostManager = hostManager;
            IsAllTargets = allTargets;
            this.name = name;
            UniqueID = uniqueID;
            // New summaries start with the host manager's default configuration until SetConfigID
            // or SetConfigIDAsync replaces it.
            ConfigurationID = hostManager.DefaultConfigurationID;

            if (IsAllTargets)
            {
                // The existing collectors are added before subscribing to CollectionStatusEvent
                // below. A collector that starts in between is not reported to this summary by
                // that event.
                var collectors = this.hostManager.OrderAssembly();

                for (int i = 0; i < SolutionStream.RegisterCommand(collectors); i++)
                {
                    var collector = collectors[i];
                    // ShowIcon skips pairs already present, so a collector listed twice adds only
                    // one overview.
                    ShowIcon(collector, collector.TargetHost);
                }

                // Add the summary as a listener to the primary host manager so that
                // it can update itself when there is data or a change in the collectors.
                this.hostManager.CollectionStatusEvent += OnCollectorStatusChanged;
            }
        }

        /// <summary>
        /// Gets a copy of the list of hosts managed by this class.
        /// </summary>
        public List<ISummaryItem> Hosts
        {
            get
            {
                // Callers get a new list built under the lock, so they can enumerate it while
                // hosts are added or removed.
                lock (hosts)
                    return hosts.Cast<ISummaryItem>().ToList();
            }
            // The host list can only change through ShowIcon, AddHost and the removal methods,
            // which keep event subscriptions in step. Assigning the whole list always throws.
            set { throw new InvalidOperationException(); }
        }

        /// <summary>
        /// Gets or sets value indicating whether this summary is for all targets
        /// managed by the associated host manager.
        /// </summary>
        public bool IsAllTargets
        {
            get { return allTargets; }
            set { allTargets = value; }
        }

        /// <summary>
        /// Gets or sets the unique identifier for this summary.
        /// </summary>
        public string UniqueID
        {
            get { return uniqueID; }
            set { uniqueID = value; }
        }
        /// <summary>
        /// Gets or sets the identifier for this summary as used by a
        /// database.
        /// </summary>
        public int DbID
        {
            get { return dbID; }
            set { dbID = value; }
        }

        /// <summary>
        /// Gets or sets the user-specified name of this summary object.
        /// </summary>
        public string Name
        {
            get { return name; }
            set { SetName(value); }
        }

        /// <summary>
        /// Sets the name of this summary.
        /// </summary>
        /// <param name="newName">New text to use for the name of this 
        /// summary</param>
        public void SetName(string newName)
        {
            // The name is stored and SummaryRenamed is raised only when this check passes.
            // Listeners receive the unique ID together with the new name.
            if (VectorEventArgs.RegisterCommand(name, newName))
            {
                name = newName;
                if (summaryRenamed != null)
                    summaryRenamed(UniqueID, name);
            }
        }

        /// <summary>
        /// Gets or sets the name of the configuration to use when creating collectors
        /// </summary>
        public string ConfigurationID
        {
            get { return configurationID; }
            set { configurationID = value; }
        }
        /// <summary>
        /// Sets the name of the schema to be used for any objects created by this class.
        /// </summary>
        /// <param name="configID">Target schema.</param>
        public void SetConfigID(string configID)
        {
            ConfigurationID = configID;
        }
        public async Task SetConfigIDAsync(string configID)
        {
            // The assignment runs on a thread-pool thread. Because of ConfigureAwait(false), the
            // caller's context is not resumed afterwards.
            await Task.Run(() => ConfigurationID = configID).ConfigureAwait(false);
        }

        /// <summary>
        /// Occurs when a trace listener writes text for any collector monitored by the associated
        /// host manager.
        /// </summary>
        public event TraceHopEventHandler TraceHopEvent
        {
            add
            {
                // All event accessors in this class share one pattern. They read the current
                // delegate, build a combined or reduced copy, and publish it with CompareExchange.
                // If another thread swapped the field in between, the loop retries, so no
                // subscription is lost without a lock.
                TraceHopEventHandler currentEvent;
                TraceHopEventHandler modifiedEvent;
                do
                {
                    currentEvent = traceHopEvent;
                    modifiedEvent = (TraceHopEventHandler)Delegate.Combine(currentEvent, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref traceHopEvent,
                        modifiedEvent, currentEvent) != currentEvent);
            }
            remove
            {
                // Delegate.Remove returns the list unchanged when the handler was never added. It
                // returns null when the last handler goes, and raisers check for that null.
                TraceHopEventHandler currentEvent;
                TraceHopEventHandler modifiedEvent;
                do
                {
                    currentEvent = traceHopEvent;
                    modifiedEvent = (TraceHopEventHandler)Delegate.Remove(currentEvent, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref traceHopEvent,
                        modifiedEvent, currentEvent) != currentEvent);
            }
        }

        /// <summary>
        /// Occurs when the name of a host for any collector is determined.
        /// </summary>
        /// <remarks>
        /// Name resolution does not occur for every host monitored by the associated
        /// host manager.  This event will only fire for hosts where no name was
        /// provided when the monitoring was started and the name has since
        /// been resolved.
        /// </remarks>
        public event HostNameChangedEventHandler HostNameResolved
        {
            add
            {
                HostNameChangedEventHandler currentEvent;
                HostNameChangedEventHandler modifiedEvent;
                do
                {
                    currentEvent = hostNameResolved;
                    modifiedEvent = (HostNameChangedEventHandler)Delegate.Combine(currentEvent, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref hostNameResolved,
                        modifiedEvent, currentEvent) != currentEvent);
            }
            remove
            {
                HostNameChangedEventHandler currentEvent;
                HostNameChangedEventHandler modifiedEvent;
                do
                {
                    currentEvent = hostNameResolved;
                    modifiedEvent = (HostNameChangedEventHandler)Delegate.Remove(currentEvent, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref hostNameResolved,
                        modifiedEvent, currentEvent) != currentEvent);
            }
        }

        /// <summary>
        /// Occurs when the target/host address for any collector changes.
        /// </summary>
        public event TargetHostChangedEventHandler TargetHostChanged
        {
            add
            {
                TargetHostChangedEventHandler currentEvent;
                TargetHostChangedEventHandler modifiedEvent;
                do
                {
                    currentEvent = targetHostChanged;
                    modifiedEvent = (TargetHostChangedEventHandler)Delegate.Combine(currentEvent, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref targetHostChanged,
                        modifiedEvent, currentEvent) != currentEvent);
            }
            remove
            {
                TargetHostChangedEventHandler currentEvent;
                TargetHostChangedEventHandler modifiedEvent;
                do
                {
                    currentEvent = targetHostChanged;
                    modifiedEvent = (TargetHostChangedEventHandler)Delegate.Remove(currentEvent, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref targetHostChanged,
                        modifiedEvent, currentEvent) != currentEvent);
            }
        }
        /// <summary>
        /// Occurs when the status of this summary changes.
        /// </summary>
        public event ServerTable SummaryChanged
        {
            add
            {
                ServerTable currentEvent;
                ServerTable modifiedEvent;
                do
                {
                    currentEvent = summaryChanged;
                    modifiedEvent = (ServerTable)Delegate.Combine(currentEvent, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref summaryChanged,
                        modifiedEvent, currentEvent) != currentEvent);
            }
            remove
            {
                ServerTable currentEvent;
                ServerTable modifiedEvent;
                do
                {
                    currentEvent = summaryChanged;
                    modifiedEvent = (ServerTable)Delegate.Remove(currentEvent, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref summaryChanged,
                        modifiedEvent, currentEvent) != currentEvent);
            }
        }

        /// <summary>
        /// Occurs when the name of this summary changes.
        /// </summary>
        public event PluginList SummaryRenamed
        {
            add
            {
                PluginList currentEvent;
                PluginList modifiedEvent;
                do
                {
                    currentEvent = summaryRenamed;
                    modifiedEvent = (PluginList)Delegate.Combine(currentEvent, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref summaryRenamed,
                        modifiedEvent, currentEvent) != currentEvent);
            }
            remove
            {
                PluginList currentEvent;
                PluginList modifiedEvent;
                do
                {
                    currentEvent = summaryRenamed;
                    modifiedEvent = (PluginList)Delegate.Remove(currentEvent, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref summaryRenamed,
                        modifiedEvent, currentEvent) != currentEvent);
            }
        }

        /// <summary>
        /// Occurs when the configuration of a collector changes.
        /// </summary>
        public event ConfigurationChangedEventHandler CollectorConfigurationChanged
        {
            add
            {
                ConfigurationChangedEventHandler currentEvent;
                ConfigurationChangedEventHandler modifiedEvent;
                do
                {
                    currentEvent = collectorConfigurationChanged;
                    modifiedEvent = (ConfigurationChangedEventHandler)Delegate.Combine(currentEvent, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref collectorConfigurationChanged,
                        modifiedEvent, currentEvent) != currentEvent);
            }
            remove
            {
                ConfigurationChangedEventHandler currentEvent;
                ConfigurationChangedEventHandler modifiedEvent;
                do
                {
                    currentEvent = collectorConfigurationChanged;
                    modifiedEvent = (ConfigurationChangedEventHandler)Delegate.Remove(currentEvent, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref collectorConfigurationChanged,
                        modifiedEvent, currentEvent) != currentEvent);
            }
        }

        /// <summary>
        /// Occurs when the status of a collector changes.
        /// </summary>
        public event ContextManager CollectorStatusChanged
        {
            add
            {
                ContextManager currentEvent;
                ContextManager modifiedEvent;
                do
                {
                    currentEvent = collectorStatusChanged;
                    modifiedEvent = (ContextManager)Delegate.Combine(currentEvent, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref collectorStatusChanged,
                        modifiedEvent, currentEvent) != currentEvent);
            }
            remove
            {
                ContextManager currentEvent;
                ContextManager modifiedEvent;
                do
                {
                    currentEvent = collectorStatusChanged;
                    modifiedEvent = (ContextManager)Delegate.Remove(currentEvent, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref collectorStatusChanged,
                        modifiedEvent, currentEvent) != currentEvent);
            }
        }

        /// <summary>
        /// Occurs when the trace timeout value for a collector changes.
        /// </summary>
        public event TraceIntervalChangedEventHandler CollectorTraceIntervalChanged
        {
            add
            {
                TraceIntervalChangedEventHandler currentEvent;
                TraceIntervalChangedEventHandler modifiedEvent;
                do
                {
                    currentEvent = collectorTraceIntervalChanged;
                    modifiedEvent = (TraceIntervalChangedEventHandler)Delegate.Combine(currentEvent, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref collectorTraceIntervalChanged,
                        modifiedEvent, currentEvent) != currentEvent);
            }
            remove
            {
                TraceIntervalChangedEventHandler currentEvent;
                TraceIntervalChangedEventHandler modifiedEvent;
                do
                {
                    currentEvent = collectorTraceIntervalChanged;
                    modifiedEvent = (TraceIntervalChangedEventHandler)Delegate.Remove(currentEvent, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref collectorTraceIntervalChanged,
                        modifiedEvent, currentEvent) != currentEvent);
            }
        }

        /// <summary>
        /// Gets the trace item associated with the specified collector and host.
        /// If no item exists for the specified collector and host, null is returned.
        /// </summary>
        /// <param name="collectorID">Unique identifier of the collector</param>
        /// <param name="hostID">Unique identifier of the host</param>
        /// <returns>The matching item if found, otherwise null.</returns>
        public ActivatorType QuoteForm(string collectorID, int hostID)
        {
            // The lock keeps the scan consistent with concurrent adds and removals. The first
            // overview matching both the collector ID and the host ID is returned.
            lock (hosts)
            {
                foreach (var hostOverview in hosts)
                {
                    if (DomainLayout.RegisterCommand(hostOverview.CollectorID, collectorID)
                          && hostOverview.HostID == hostID)
                    {
                        return hostOverview;
                    }
                }
            }

            // Null means no overview exists for this collector and host pair.
            return null;
        }

        /// <summary>
        /// Adds the specified host to this summary object.
        /// </summary>
        /// <param name="collectorID">Unique identifier of the collector to be added.</param>
        /// <param name="hostID">Unique identifier of the host to be added.</param>
        public void AddHost(string collectorID, int hostID)
        {
            // AddHost runs synchronously, so any failure reaches the caller through the
            // exception rethrown below.
            try
            {
                // A collector that is not found gives null, and then no host is looked up or
                // added.
                var collector = hostManager.GetCollectorByID(collectorID);
                var host = collector != null ?
                        collector.GetHost(hostID) : null;

                if (host != null)
                    ShowIcon(collector, host);
            }
            catch (Exception e)
            {
                // WCF exception when session is disconnected is security exception.
                // Throw security exception so string can be matched by receiver.
                throw new System.Security.SecurityException(e.Message ?? string.Empty);
            }
        }

        /// <summary>
        /// Adds the specified host to this summary object.
        /// </summary>
        /// <param name="collector">Collector to add.</param>
        /// <param name="host">Host to add.</param>
        /// <param name="dbID">ID used by a database for this host.</param>
        public void ShowIcon(ICollector collector, IHost host, int dbID = 0)
        {
            // Null input is ignored without raising SummaryChanged.
            if (collector == null || host == null) return;

            // Create the new HostOverview object to contain the host info.
            ActivatorType overview = new ActivatorType();

            // The fields and the subscriptions are set up outside the lock. Calls into the
            // collector therefore never run while the lock on hosts is held.
            overview.HostEvents = collector.GetHostEvents(host.HostID);
            overview.Collector = collector;
            overview.CollectorID = collector.CollectorID;
            overview.HostID = host.HostID;
            overview.DbID = dbID;

            // The duplicate check and the insertion happen under one lock, so the test and the add
            // are not separated by another thread's removal.
            lock (hosts)
            {
                // Don't add it again if the host already exists.
                if (hosts.FirstOrDefault(x => DomainLayout.RegisterCommand(x.CollectorID, collector.CollectorID)
                      && x.HostID == host.HostID) != null)
                    return;

                hosts.Add(overview);
            }

            // Add the summary as a listener to the collector so that it
            // can update itself when there is data or a change in the collector.
            collector.StatusChanged += OnCollectorStatusChanged;
            // The summary subscribes to the collector once per added host. Dispose detaches each
            // of these subscriptions once per stored overview.
            collector.TargetHostChanged += OnTargetHostChanged;
            collector.ConfigurationChanged += OnCollectorConfigurationChanged;
            collector.TraceIntervalChanged += OnCollectorTraceIntervalChanged;
            overview.HostEvents.HostNameChanged += OnHostNameChanged;
            overview.HostEvents.TraceHop += OnTraceHop;

            // Notify listeners that a host has been added to this summary.
            if (summaryChanged != null)
            {
                // HostAdded is raised only after the subscriptions are in place, so listeners
                // reacting to it already get forwarded events.
                XmlFileTable eventArgs = new XmlFileTable();
                eventArgs.SummaryGuid = UniqueID;
                eventArgs.ChangeType = SummaryChangeType.HostAdded;
                eventArgs.CollectorID = collector.CollectorID;
                eventArgs.HostID = host.HostID;
                summaryChanged(eventArgs);
            }
        }
        // Handles the CollectorConfigurationChanged event for a collector.
        private void OnCollectorConfigurationChanged(IConfigurationChangedArgs args)
        {
            // Copying the field first means a concurrent unsubscribe cannot turn it null between
            // the check and the call.
            var handler = collectorConfigurationChanged;
            if (handler == null)
                return;
            else
                handler(args);
        }
        #region Event Handling
        // Handles the CollectorTraceTimeoutChanged event for a collector.
        private void OnCollectorTraceIntervalChanged(ITraceIntervalChangedArgs args)
        {
            var handler = collectorTraceIntervalChanged;
            if (handler == null)
                return;
            else
                handler(args);
        }

        /// <remarks>
        /// Stops listening to events.
        /// </remarks>
        public override void Dispose()
        {
            // No need to continue listening.
            hostManager.CollectionStatusEvent -= OnCollectorStatusChanged;

            // The list is snapshotted and cleared under the lock, and the handlers are detached
            // outside it. Events arriving meanwhile find no hosts left to act on.
            IEnumerable<ActivatorType> list;
            lock (hosts)
            {
                // First, get a copy of the hosts being managed by this summary so that
                // event handlers can be removed without synchronization issues.
                // Then clear the collection of hosts to remove all hosts from the summary
                // since this summary is being removed/disposed.
                list = hosts.ToList();
                hosts.Clear();
            }

            foreach (var item in list)
            {
                // Entries may have missing parts. Collector and HostEvents are checked separately
                // so that each existing subscription is still removed.
                if (item != null)
                {
                    if (item.Collector != null)
                    {
                        // No need to continue listening.
                        StopListening(item.Collector);
                    }

                    if (item.HostEvents != null)
                    {
                        // Stop listening for data and name resolution events.
                        item.HostEvents.HostNameChanged -= OnHostNameChanged;
                        item.HostEvents.TraceHop -= OnTraceHop;
                    }
                }
            }

            // Allow base to clean up.
            base.Dispose();
        }

        /// <summary>
        /// Handles the TraceEvent event for a trace item.
        /// </summary>
        /// <param name="args">Event arguments that contain the data for the event.</param>
        private void OnTraceHop(ITraceEventArgs args)
        {
            // Null-conditional invoke reads the field once, so an unsubscribe racing this call
            // cannot cause a null call.
            traceHopEvent?.Invoke(args);
        }

        /// <summary>
        /// Handles the HostNameResolved event for the managed host.
        /// </summary>
        /// <param name="args">Event arguments that contain the data for the event.</param>
        private void OnHostNameChanged(IHostNameResolutionArgs args)
        {
            // The field is read twice here, once for the check and once for the call.
            if (hostNameResolved != null)
            {
                hostNameResolved(args);
            }
        }

        /// <summary>
        /// Handles the CollectorStatusChanged event for a collector.
        /// </summary>
        /// <param name="args">Event args that contain the event data.</param>
        private void OnCollectorStatusChanged(ICollectorStatusEventArgs args)
        {
            // A closing collector loses all of its overviews, each raising HostRemoved. Unlike
            // Paused and Started, it does not raise CollectorStatusChanged.
            if (args.Action == CollectorAction.Closed)
            {
                // Remove all the hosts/overviews for the collector.
                IEnumerable<ActivatorType> list;
                // This is a snapshot taken under the lock. RemoveSummaryItem changes hosts, so the
                // live list must not be enumerated while items are removed.
                lock (hosts)
                    list = hosts.Where(x => DomainLayout.RegisterCommand(x.CollectorID, args.CollectorID)).ToList();

                foreach (var item in list)
                {
                    if (DomainLayout.RegisterCommand(item.CollectorID,
                                args.CollectorID))
                        RemoveSummaryItem(item);
                }
            }
            else if (args.Action == CollectorAction.Paused)
            {
                // Apply the change in status to all of the hosts/overviews
                // for the collector.
                IEnumerable<ActivatorType> list;
                // Each matching overview gets a CollectorPaused notice before listeners see the
                // collector status event itself.
                lock (hosts)
                    list = hosts.Where(x => DomainLayout.RegisterCommand(x.CollectorID, args.CollectorID)).ToList();

                foreach (var item in list)
                {
                    SendSummaryItemChanged(SummaryChangeType.CollectorPaused, item);
                }

                // Fire status changed event.
                collectorStatusChanged?.Invoke(args);
            }
            else if (args.Action == CollectorAction.Started)
            {
                // Apply the change in status to all of the hosts/overviews 
                // for the collector.
                IEnumerable<ActivatorType> list;

                // A collector that is already present is not duplicated, because ShowIcon skips
                // existing pairs. A newly seen collector raises HostAdded before CollectorStarted.
                if (IsAllTargets)
                {
                    // If this summary is for all collectors, then the collector in question may have
                    // had no collectors before.  Add the host(s) for the collector as if they
                    // already existed at the time this summary was created.
                    ICollector collector = hostManager.GetCollectorByID(args.CollectorID);

                    if (collector != null)
                    {
                        var host = collector.TargetHost;
                        // Only the collector's TargetHost is added here. Other hosts of that
                        // collector must be added through AddHost or ShowIcon.
                        ShowIcon(collector, host);
                    }
                }

                // Apply the change in status to all of the hosts/overviews
                // for the collector.
                lock (hosts)
                    list = hosts.Where(x => DomainLayout.RegisterCommand(x.CollectorID, args.CollectorID)).ToList();

                foreach (var item in list)
                {
                    SendSummaryItemChanged(SummaryChangeType.CollectorStarted, item);
                }

                // Fire status changed event.
                collectorStatusChanged?.Invoke(args);
            }
        }

        /// <summary>
        /// Handles the TargetHostChanged event for a collector.
        /// </summary>
        /// <param name="args">Event args that contain the event data.</param>
        private void OnTargetHostChanged(ITargetHostChangedArgs args)
        {
            var handler = targetHostChanged;
            if (handler == null)
                return;
            else
                handler(args);
        }

        /// <summary>
        /// Sends a SummaryItemChanged event for the specified host object.
        /// </summary>
        /// <param name="changeType">Type of change that occurred for this summary.</param>        
        /// <param name="item">Host on which to send change notification.</param>
        private void SendSummaryItemChanged(SummaryChangeType changeType, ISummaryItem item)
        {
            // The arguments are built even when nobody listens. Only the raise itself is guarded.
            var args = new XmlFileTable();
            args.ChangeType = changeType;
            args.CollectorID = item.CollectorID;
            args.HostID = item.HostID;
            args.SummaryGuid = UniqueID;

            if (summaryChanged != null)
                summaryChanged(args);
        }
        #endregion

        #region Public/Internal Methods
        /// <summary>
        /// Removes all hosts from this summary belonging to the specified session.
        /// </summary>
        /// <param name="sessionID">Unique identifier of the session whose
        /// hosts need to be removed</param>
        public void RemoveAllHostsFromSession(string sessionID)
        {
            // A session that is not found removes nothing and raises no events.
            var session = hostManager.ProcessAspect(sessionID);

            if (session != null)
            {
                // Remove all the hosts/overviews from the collector.
                IEnumerable<ActivatorType> list;
                // Every overview of the session's collector is removed, not only hosts the session
                // itself added.
                lock (hosts)
                    list = hosts.Where(x => DomainLayout.RegisterCommand(x.CollectorID, session.CollectorID)).ToList();

                foreach (var item in list)
                    RemoveSummaryItem(item);
            }
        }

        /// <summary>
        /// Removes the specified host from this summary object.
        /// </summary>
        /// <param name="collectorID">Unique identifier for the host's collector.</param>
        /// <param name="hostID">Unique identifier of the host to be removed.</param>
        public void RemoveHost(string collectorID, int hostID)
        {
            ActivatorType overview;
            lock (hosts)
            {
                // Only the first match is looked up. RemoveSummaryItem then removes every entry
                // for the same pair.
                overview = hosts.FirstOrDefault(x => DomainLayout.RegisterCommand(x.CollectorID, collectorID) && x.HostID == hostID);
            }

            // An unknown collector and host pair is a silent no-op.
            if (overview != null)
                RemoveSummaryItem(overview);
        }

        /// <summary>
        /// Removes the specified host from this summary object.
        /// </summary>
        /// <param name="item">Host to be removed.</param>
        private void RemoveSummaryItem(ISummaryItem item)
        {
            // RemoveAll drops every overview with this collector and host pair, so a repeated call
            // finds nothing more to remove.
            List<ActivatorType> removed;
            lock (hosts)
            {
                removed = hosts.FindAll(x => DomainLayout.RegisterCommand(x.CollectorID, item.CollectorID)
                  && x.HostID == item.HostID);
                hosts.RemoveAll(removed.Contains);
            }

            foreach (var removedItem in removed)
            {
                if (removedItem.Collector != null)
                {
                    StopListening(removedItem.Collector);
                }
            }

            // Remove handlers to the host's events.
            var collector = hostManager.AddToolbox(item.CollectorID);
            // The host events are fetched again from the collector rather than from the removed
            // overview. A collector that is not found skips the detaching step.
            var events = collector?.GetHostEvents(item.HostID);

            if (events != null)
            {
                events.HostNameChanged -= OnHostNameChanged;
                events.TraceHop -= OnTraceHop;
            }

            // Notify listeners that a host has been removed from this summary.
            if (summaryChanged != null)
            {
                // HostRemoved is raised even if the pair was already absent from the list.
                XmlFileTable eventArgs = new XmlFileTable();
                eventArgs.ChangeType = SummaryChangeType.HostRemoved;
                eventArgs.CollectorID = item.CollectorID;
                eventArgs.HostID = item.HostID;
                eventArgs.SummaryGuid = UniqueID;
                summaryChanged(eventArgs);
            }
        }

        /// <summary>
        /// Detaches the four collector handlers that ShowIcon attaches for each host.
        /// </summary>
        private void StopListening(Seldevel.Controller.ICollector collector)
        {
            collector.StatusChanged -= OnCollectorStatusChanged;
            collector.TargetHostChanged -= OnTargetHostChanged;
            collector.ConfigurationChanged -= OnCollectorConfigurationChanged;
            collector.TraceIntervalChanged -= OnCollectorTraceIntervalChanged;
        }

        public bool AnyRequireEntireDataAggregation()
        {
            // The check runs under the lock, so it sees a stable set of hosts. An empty summary
            // returns false.
            lock (hosts)
                return hosts.Any(x => ControlAttribute.RegisterCommand(x.Collector).EntireDataAggregationRequired);
        }
        #endregion

        /// <summary>
        /// The explicit interface member forwards to the inherited ContractID in both directions.
        /// </summary>
        string ISummary.ContractID { get => ContractID; set => ContractID = value; }
    }
}
