/*
 * Manages the server's trace collectors and the cloud-connection events around them. PublishImage
 * builds a Collector, subscribes this server's handlers to its events, and stores it in bdz for
 * Sentinel mode or in Collectors otherwise. JoinOutline wraps that with session persistence,
 * target setup, an optional start and a session-row write through ShowToolbox. Collector events
 * return through small forwarding methods that re-raise them on this server, and configuration or
 * interval changes rewrite the session row. UseMagHubConfigUrl checks licence and settings before
 * applying a config URL and reports each outcome through the cloud-connect events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using MagHubShared;
using Remoting;
using Utils;
using Seldevel.Controller;
using Seldevel.ExceptionManagement;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Persistence;
using Seldevel.Settings;

namespace CoreLib
{
    public partial class PingServer : RemotableService, IPingServer, IDisposable
    {
        public event PacketProtocolUpdate MagHubProtocolConfigured
        {
            // Subscribes without a lock. Each pass combines the handler with a snapshot of bdm,
            // and CompareExchange stores the result only if bdm still equals that snapshot. If
            // another thread changed bdm in the meantime, the loop retries with the newer value,
            // so no concurrent subscription is lost.
            add
            {
                PacketProtocolUpdate connectionCollection = this.bdm;
                PacketProtocolUpdate connectionCollection2;
                do
                {
                    connectionCollection2 = connectionCollection;
                    connectionCollection = Interlocked.CompareExchange<PacketProtocolUpdate>(ref this.bdm, (PacketProtocolUpdate)Delegate.Combine(connectionCollection2, value), connectionCollection);
                }
                while ((object)connectionCollection != (object)connectionCollection2);
            }
            // Uses the same retry loop as add, with Delegate.Remove. Removing a handler that was
            // never added leaves bdm unchanged.
            remove
            {
                PacketProtocolUpdate connectionCollection = this.bdm;
                PacketProtocolUpdate connectionCollection2;
                do
                {
                    connectionCollection2 = connectionCollection;
                    connectionCollection = Interlocked.CompareExchange<PacketProtocolUpdate>(ref this.bdm, (PacketProtocolUpdate)Delegate.Remove(connectionCollection2, value), connectionCollection);
                }
                while ((object)connectionCollection != (object)connectionCollection2);
            }
        }
        /// <summary>
        /// Uses the same lock-free add/remove pattern as MagHubProtocolConfigured, over bdn.
        /// </summary>
        public event MessageNeedsDisplayed MagHubMessageNeedsDisplayed
        {
            add
            {
                MessageNeedsDisplayed queueService = this.bdn;
                MessageNeedsDisplayed queueService2;
                do
                {
                    queueService2 = queueService;
                    queueService = Interlocked.CompareExchange<MessageNeedsDisplayed>(ref this.bdn, (MessageNeedsDisplayed)Delegate.Combine(queueService2, value), queueService);
                }
                while ((object)queueService != (object)queueService2);
            }
            remove
            {
                MessageNeedsDisplayed queueService = this.bdn;
                MessageNeedsDisplayed queueService2;
                do
                {
                    queueService2 = queueService;
                    queueService = Interlocked.CompareExchange<MessageNeedsDisplayed>(ref this.bdn, (MessageNeedsDisplayed)Delegate.Remove(queueService2, value), queueService);
                }
                while ((object)queueService != (object)queueService2);
            }
        }
        /// <summary>
        /// Uses the same lock-free pattern, over bdo.
        /// </summary>
        public event CloudConnectEnabledChanged CloudConnectEnabled
        {
            add
            {
                CloudConnectEnabledChanged toolboxResolver = this.bdo;
                CloudConnectEnabledChanged toolboxResolver2;
                do
                {
                    toolboxResolver2 = toolboxResolver;
                    toolboxResolver = Interlocked.CompareExchange<CloudConnectEnabledChanged>(ref this.bdo, (CloudConnectEnabledChanged)Delegate.Combine(toolboxResolver2, value), toolboxResolver);
                }
                while ((object)toolboxResolver != (object)toolboxResolver2);
            }
            remove
            {
                CloudConnectEnabledChanged toolboxResolver = this.bdo;
                CloudConnectEnabledChanged toolboxResolver2;
                do
                {
                    toolboxResolver2 = toolboxResolver;
                    toolboxResolver = Interlocked.CompareExchange<CloudConnectEnabledChanged>(ref this.bdo, (CloudConnectEnabledChanged)Delegate.Remove(toolboxResolver2, value), toolboxResolver);
                }
                while ((object)toolboxResolver != (object)toolboxResolver2);
            }
        }
        /// <summary>
        /// Uses the same lock-free pattern, over bdp.
        /// </summary>
        public event AgentEnablementChanged AgentEnablementChanged
        {
            add
            {
                AgentEnablementChanged configDesigner = this.bdp;
                AgentEnablementChanged configDesigner2;
                do
                {
                    configDesigner2 = configDesigner;
                    configDesigner = Interlocked.CompareExchange<AgentEnablementChanged>(ref this.bdp, (AgentEnablementChanged)Delegate.Combine(configDesigner2, value), configDesigner);
                }
                while ((object)configDesigner != (object)configDesigner2);
            }
            remove
            {
                AgentEnablementChanged configDesigner = this.bdp;
                AgentEnablementChanged configDesigner2;
                do
                {
                    configDesigner2 = configDesigner;
                    configDesigner = Interlocked.CompareExchange<AgentEnablementChanged>(ref this.bdp, (AgentEnablementChanged)Delegate.Remove(configDesigner2, value), configDesigner);
                }
                while ((object)configDesigner != (object)configDesigner2);
            }
        }
        /// <summary>
        /// Uses the same lock-free pattern, over bdq.
        /// </summary>
        public event CloudConnectExceptionEventHandler CloudConnectExceptionEvent
        {
            add
            {
                CloudConnectExceptionEventHandler networkFactory = this.bdq;
                CloudConnectExceptionEventHandler networkFactory2;
                do
                {
                    networkFactory2 = networkFactory;
                    networkFactory = Interlocked.CompareExchange<CloudConnectExceptionEventHandler>(ref this.bdq, (CloudConnectExceptionEventHandler)Delegate.Combine(networkFactory2, value), networkFactory);
                }
                while ((object)networkFactory != (object)networkFactory2);
            }
            remove
            {
                CloudConnectExceptionEventHandler networkFactory = this.bdq;
                CloudConnectExceptionEventHandler networkFactory2;
                do
                {
                    networkFactory2 = networkFactory;
                    networkFactory = Interlocked.CompareExchange<CloudConnectExceptionEventHandler>(ref this.bdq, (CloudConnectExceptionEventHandler)Delegate.Remove(networkFactory2, value), networkFactory);
                }
                while ((object)networkFactory != (object)networkFactory2);
            }
        }
        /// <summary>
        /// Uses the same lock-free pattern, over bdr.
        /// </summary>
        public event SessionRefusedEventHandler SessionRefusedEvent
        {
            add
            {
                SessionRefusedEventHandler symbolStream = this.bdr;
                SessionRefusedEventHandler symbolStream2;
                do
                {
                    symbolStream2 = symbolStream;
                    symbolStream = Interlocked.CompareExchange<SessionRefusedEventHandler>(ref this.bdr, (SessionRefusedEventHandler)Delegate.Combine(symbolStream2, value), symbolStream);
                }
                while ((object)symbolStream != (object)symbolStream2);
            }
            remove
            {
                SessionRefusedEventHandler symbolStream = this.bdr;
                SessionRefusedEventHandler symbolStream2;
                do
                {
                    symbolStream2 = symbolStream;
                    symbolStream = Interlocked.CompareExchange<SessionRefusedEventHandler>(ref this.bdr, (SessionRefusedEventHandler)Delegate.Remove(symbolStream2, value), symbolStream);
                }
                while ((object)symbolStream != (object)symbolStream2);
            }
        }
        /// <summary>
        /// Uses the same lock-free pattern, over bds. UseMagHubConfigUrl raises bds directly after
        /// a parsed URL has been applied.
        /// </summary>
        public event CloudConnectConfigChangedEvent CloudConnectConfigChangedEvent
        {
            add
            {
                CloudConnectConfigChangedEvent toolbarToken = this.bds;
                CloudConnectConfigChangedEvent toolbarToken2;
                do
                {
                    toolbarToken2 = toolbarToken;
                    toolbarToken = Interlocked.CompareExchange<CloudConnectConfigChangedEvent>(ref this.bds, (CloudConnectConfigChangedEvent)Delegate.Combine(toolbarToken2, value), toolbarToken);
                }
                while ((object)toolbarToken != (object)toolbarToken2);
            }
            remove
            {
                CloudConnectConfigChangedEvent toolbarToken = this.bds;
                CloudConnectConfigChangedEvent toolbarToken2;
                do
                {
                    toolbarToken2 = toolbarToken;
                    toolbarToken = Interlocked.CompareExchange<CloudConnectConfigChangedEvent>(ref this.bds, (CloudConnectConfigChangedEvent)Delegate.Remove(toolbarToken2, value), toolbarToken);
                }
                while ((object)toolbarToken != (object)toolbarToken2);
            }
        }
        /// <summary>
        /// Uses the same lock-free pattern, over bdt. UseMagHubConfigUrl raises bdt directly for
        /// its refusal and licence messages.
        /// </summary>
        public event CloudConnectMessageEvent CloudConnectMessageEvent
        {
            add
            {
                CloudConnectMessageEvent clientToken = this.bdt;
                CloudConnectMessageEvent clientToken2;
                do
                {
                    clientToken2 = clientToken;
                    clientToken = Interlocked.CompareExchange<CloudConnectMessageEvent>(ref this.bdt, (CloudConnectMessageEvent)Delegate.Combine(clientToken2, value), clientToken);
                }
                while ((object)clientToken != (object)clientToken2);
            }
            remove
            {
                CloudConnectMessageEvent clientToken = this.bdt;
                CloudConnectMessageEvent clientToken2;
                do
                {
                    clientToken2 = clientToken;
                    clientToken = Interlocked.CompareExchange<CloudConnectMessageEvent>(ref this.bdt, (CloudConnectMessageEvent)Delegate.Remove(clientToken2, value), clientToken);
                }
                while ((object)clientToken != (object)clientToken2);
            }
        }
        /// <summary>
        /// Uses the same lock-free pattern, over bdu.
        /// </summary>
        public event CloudConnectStatusBarEvent CloudConnectStatusBarEvent
        {
            add
            {
                CloudConnectStatusBarEvent menuItemToken = this.bdu;
                CloudConnectStatusBarEvent menuItemToken2;
                do
                {
                    menuItemToken2 = menuItemToken;
                    menuItemToken = Interlocked.CompareExchange<CloudConnectStatusBarEvent>(ref this.bdu, (CloudConnectStatusBarEvent)Delegate.Combine(menuItemToken2, value), menuItemToken);
                }
                while ((object)menuItemToken != (object)menuItemToken2);
            }
            remove
            {
                CloudConnectStatusBarEvent menuItemToken = this.bdu;
                CloudConnectStatusBarEvent menuItemToken2;
                do
                {
                    menuItemToken2 = menuItemToken;
                    menuItemToken = Interlocked.CompareExchange<CloudConnectStatusBarEvent>(ref this.bdu, (CloudConnectStatusBarEvent)Delegate.Remove(menuItemToken2, value), menuItemToken);
                }
                while ((object)menuItemToken != (object)menuItemToken2);
            }
        }
        /// <summary>
        /// Static, so one storage is shared by every PingServer instance, and only this class can
        /// replace it. AllocateForm exposes a separate per-instance storage.
        /// </summary>
        public static SettingStorage SettingStorage
        {
            get
            {
                return PingServer.bdv;
            }
            private set
            {
                PingServer.bdv = value;
            }
        }
        public ComponentFactory DnsResolver
        {
            get
            {
                return this.bdw;
            }
            set
            {
                this.bdw = value;
            }
        }
        /// <summary>
        /// When set, CreateSupportTicketExceptionBundle calls this on each new bundle, so assigning
        /// it lets the host add system state to support bundles.
        /// </summary>
        public ResourceFactory SetExceptionBundleSystemStates
        {
            get
            {
                return this.bdx;
            }
            set
            {
                this.bdx = value;
            }
        }
        /// <summary>
        /// Wired to each collector's DetachConfig event in PublishImage. Re-raises the exception to
        /// this server's CloseOutline subscribers and does nothing when there are none.
        /// </summary>
        private void CloseNode(Exception reasonEnabled)
        {
            if (this.CloseOutline != null)
            {
                this.CloseOutline(reasonEnabled);
            }
        }
        /// <summary>
        /// Wired to each collector's DisposeWindow event. The delegate is copied to a local first,
        /// so a handler removed by another thread between the null check and the call cannot cause
        /// a null invocation.
        /// </summary>
        private void RebuildBuilder(Exception reasonEnabled)
        {
            Action<Exception> actionException = this.DetachConfig;
            if (actionException == null)
            {
                return;
            }
            actionException(reasonEnabled);
        }
        /// <summary>
        /// Receives every collector's TraceHopEvent. Each event goes to SelectEmulator, and only
        /// events with TraceComplete set also reach JoinCondition, so on this path JoinCondition
        /// subscribers see only finished traces.
        /// </summary>
        protected virtual void RegisterCommand(ITraceEventArgs reasonEnabled)
        {
            if (this.SelectEmulator != null)
            {
                this.SelectEmulator(reasonEnabled);
            }
            if (reasonEnabled.TraceComplete)
            {
                if (this.JoinCondition != null)
                {
                    this.JoinCondition(reasonEnabled);
                }
            }
        }
        /// <summary>
        /// Receives each collector's ResolveSolution event and passes it unchanged to DetachForm
        /// subscribers.
        /// </summary>
        protected virtual void IncreaseConnection(INextTraceStartedEventArgs reasonEnabled)
        {
            if (this.DetachForm != null)
            {
                this.DetachForm(reasonEnabled);
            }
        }
        /// <summary>
        /// Receives each collector's SearchProcess event. Unlike RegisterCommand, it forwards to
        /// JoinCondition without checking TraceComplete.
        /// </summary>
        protected virtual void QuoteForm(ITraceEventArgs reasonEnabled)
        {
            if (this.JoinCondition != null)
            {
                this.JoinCondition(reasonEnabled);
            }
        }
        /// <summary>
        /// Holds every non-Sentinel collector, keyed by CollectorID. Sentinel-mode collectors go to
        /// bdz instead, so HasAnyCollectors, CollectorCount and RunningCollectorCount never include
        /// them.
        /// </summary>
        protected ConcurrentDictionary<string, Collector> Collectors
        {
            get
            {
                return this.bdy;
            }
            private set
            {
                this.bdy = value;
            }
        }

        public StatDefList StatDefs
        {
            get
            {
                return this.bea;
            }
        }
        /// <summary>
        /// Rebuilt on each read by joining the product's app-data folder with a name from
        /// EditorOptions.RegisterCommand, so a changed AppDataFolder takes effect on the next read.
        /// </summary>
        public string FreeFunction
        {
            get
            {
                return Path.Combine(PageInvoker.ProductInfo.AppDataFolder, EditorOptions.RegisterCommand(90961));
            }
        }
        /// <summary>
        /// Returns the per-instance storage, not the static SettingStorage that the other members
        /// here use.
        /// </summary>
        public SettingStorage AllocateForm
        {
            get
            {
                return this.localSettingStorage;
            }
        }
        /// <summary>
        /// Only stores the callback in bed; nothing here invokes it, and each call replaces the
        /// previous callback.
        /// </summary>
        public void ListRegistry(Func<MenuItemType> reasonEnabled)
        {
            this.bed = reasonEnabled;
        }
        /// <summary>
        /// Returns the Sentinel-mode collectors, which PublishImage stores in bdz rather than in
        /// Collectors.
        /// </summary>
        public ICollection<Collector> ClosePciture()
        {
            return this.bdz.Values;
        }
        /// <summary>
        /// Checks run in order. If storage refuses MagHub URLs, a CloudConnectMessageEvent is
        /// raised and nothing changes. If the URL parses as a MagHubConfigUrl, it is stored,
        /// clients are updated and the modes are announced. Otherwise, a URL with the
        /// RegisterCommand(90994) prefix is passed on under a Professional licence. Any other URL
        /// returns with no change and no event.
        /// </summary>
        public void UseMagHubConfigUrl(string url)
        {
            MagHubConfigUrl configUrl;
            if (!PingServer.SettingStorage.CanUseMaghubUrl())
            {
                CloudConnectMessageArgs messageArgs = new CloudConnectMessageArgs();
                // The prefix check comes before the sentinel check, so a prefixed URL under a
                // non-Professional licence gets the lockCache-type message even on a Sentinel
                // client.
                if (url.StartsWith(EditorOptions.RegisterCommand(90994), StringComparison.Ordinal) && this.GetCurrentLicense().EffectiveMode != LicenseStatusMode.Professional)
                {
                    messageArgs.Type = CloudConnectMessageType.lockCache;
                    messageArgs.Message = IconEditor.ViewInfo.queryCollection;
                }
                else if (PingServer.SettingStorage.GetServerSettings().CloudServerSettings.IsSentinelClient)
                {
                    // Sentinel clients and other clients get the same message type but different
                    // message texts, both carrying the URL as the only argument.
                    messageArgs.Type = CloudConnectMessageType.categoryEnabled;
                    messageArgs.Message = IconEditor.ViewInfo.currentGenerator;
                    messageArgs.Args = new string[]
                    {
                        url
                    };
                }
                else
                {
                    messageArgs.Type = CloudConnectMessageType.categoryEnabled;
                    messageArgs.Message = IconEditor.ViewInfo.lockCache;
                    messageArgs.Args = new string[]
                    {
                        url
                    };
                }
                // bdt backs CloudConnectMessageEvent; with no subscribers, the message is dropped.
                if (this.bdt != null)
                {
                    this.bdt(messageArgs);
                }
                return;
            }
            // Reached only when storage allows MagHub URLs.
            if (MagHubConfigUrl.TryParse(url, out configUrl))
            {
                PingServer.SettingStorage.UseMagHubConfigUrl(url);
                // The URL is stored before the clients are updated and before subscribers are
                // told.
                this.magHubService.UpdateMagHubClients(true);
                if (this.bds != null)
                {
                    // Example: a Magneto-mode URL gives MagnetoEnabled true and SentinelEnabled
                    // false. Sentinel or HubSentinel gives the reverse, and any other mode clears
                    // both flags.
                    this.bds(new CloudConnectConfigChangedArgs
                    {
                        MagnetoEnabled = configUrl.Mode == MagHubConfigMode.Magneto,
                        SentinelEnabled = configUrl.Mode == MagHubConfigMode.Sentinel || configUrl.Mode == MagHubConfigMode.HubSentinel
                    });
                }
                return;
            }
            // A URL that fails parsing can still be taken here if it has the prefix. The licence
            // check is repeated because this branch is reached only when storage allowed MagHub
            // URLs.
            if (url.StartsWith(EditorOptions.RegisterCommand(90994), StringComparison.Ordinal))
            {
                if (this.GetCurrentLicense().EffectiveMode != LicenseStatusMode.Professional)
                {
                    if (this.bdt != null)
                    {
                        this.bdt(new CloudConnectMessageArgs
                        {
                            Type = CloudConnectMessageType.lockCache,
                            Message = IconEditor.ViewInfo.queryCollection
                        });
                    }
                    return;
                }
                // TestXmlFile's result is passed on, with ExtractDomain supplied as the
                // Action<Exception> callback.
                QueueEventArgsSelectionType.IncreaseConnection(this.TestXmlFile(url), new Action<Exception>(this.ExtractDomain));
            }
        }
        /// <summary>
        /// Runs the WebSocket test in MagHubClient.ClientBase against a string from
        /// EditorOptions.RegisterCommand.
        /// </summary>
        public Task<bool> TestCloudConnectConnection()
        {
            return MagHubClient.ClientBase.TestWebSockets(EditorOptions.RegisterCommand(91065));
        }
        /// <summary>
        /// A null exception becomes an EmptySupportException, so a bundle is always produced.
        /// </summary>
        public ExceptionBundle CreateSupportTicketExceptionBundle(Exception ex)
        {
            if (ex == null)
            {
                ex = new EmptySupportException();
            }
            try
            {
                // An exception that was never thrown has no StackTrace. Throwing and catching it
                // here makes the runtime fill one in before the bundle is built, and the empty
                // catch absorbs only this throw.
                if (ex.StackTrace == null) throw ex;
            }
            catch
            {
            }
            ExceptionBundle exceptionBundle = new ExceptionBundle(ex);
            // The delegate can add system state to the bundle before it is returned.
            if (this.SetExceptionBundleSystemStates != null)
            {
                this.SetExceptionBundleSystemStates(exceptionBundle);
            }
            return exceptionBundle;
        }
        public byte[] GetMasterDataFileCopy()
        {
            return this.builderEvents.MasterStorage.QuoteForm();
        }
        /// <summary>
        /// Raises SessionPersistenceUpdated with NewSessionPersisted; LoadEmulator is the
        /// SessionDeleted counterpart.
        /// </summary>
        private void AttachView(string reasonEnabled)
        {
            this.DetachActivator(reasonEnabled, SessionPersistenceUpdateType.NewSessionPersisted);
        }
        private void LoadEmulator(string reasonEnabled)
        {
            this.DetachActivator(reasonEnabled, SessionPersistenceUpdateType.SessionDeleted);
        }
        /// <summary>
        /// Treats each string as a session ID, since ProcessAspect looks collectors up through
        /// RegisterRegistry. IDs with no collector are skipped, and each collector found is closed
        /// with Close(false).
        /// </summary>
        private void DetachTreeNode(List<string> reasonEnabled)
        {
            using (List<string>.Enumerator enumerator = reasonEnabled.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    string current = enumerator.Current;
                    Collector item = this.ProcessAspect(current);
                    if (item == null)
                    {
                    }
                    else
                    {
                        item.Close(false);
                    }
                }
            }
        }
        /// <summary>
        /// Shared by AttachView and LoadEmulator. The args carry only the update type and session
        /// ID, and nothing is raised when there are no subscribers.
        /// </summary>
        private void DetachActivator(string reasonEnabled, SessionPersistenceUpdateType previousAddress)
        {
            if (this.SessionPersistenceUpdated != null)
            {
                this.SessionPersistenceUpdated(new SessionPersistenceUpdateArgs
                {
                    UpdateType = previousAddress,
                    SessionID = reasonEnabled
                });
            }
        }
        /// <summary>
        /// Read from the static SettingStorage on each call.
        /// </summary>
        public string GetCustomDataFolder()
        {
            return PingServer.SettingStorage.GetServerSettings().DatabaseFolder;
        }
        /// <summary>
        /// Only an exactly empty string is replaced by WindowLoader.reasonEnabled; a null configID
        /// goes to GetServerConfiguration as it is. A configuration that is not found yields null.
        /// </summary>
        public IBaseConfiguration GetConfiguration(string configID)
        {
            if (configID == string.Empty)
            {
                configID = WindowLoader.reasonEnabled;
            }
            ServerConfiguration serverConfiguration = PingServer.SettingStorage.GetServerConfiguration(configID);
            if (serverConfiguration != null)
            {
                return serverConfiguration;
            }
            return null;
        }
        public string GetDefaultConfigID()
        {
            return this.DefaultConfigurationID;
        }
        public TimeSpan GetDefaultTraceInterval()
        {
            return this.DefaultTraceInterval;
        }
        /// <summary>
        /// Builds and registers a collector. previousAddress and dataMap go to the Collector
        /// constructor, categoryEnabled becomes MagnetoID, lockCache becomes SentinelID and
        /// queryCollection becomes HubSentinelID. The collector starts with DefaultTraceInterval
        /// and DefaultConfigurationID, which JoinOutline may override afterwards.
        /// </summary>
        private Collector PublishImage(CollectorMode reasonEnabled, string previousAddress = null, long dataMap = 0L, string categoryEnabled = null, string lockCache = null, long queryCollection = 0L)
        {
            Collector driveQueue = new Collector(this, this.bookmarkDesigner, base.Transport, reasonEnabled, previousAddress, dataMap);
            driveQueue.TraceInterval = this.DefaultTraceInterval;
            driveQueue.SetConfiguration(this.DefaultConfigurationID);
            // Every collector event is routed to a handler on this server, so server subscribers
            // receive events from all collectors without subscribing to each one.
            driveQueue.SelectEmulator += new Action<ICollectorStatusEventArgs, Collector>(this.SplitEditor);
            driveQueue.TraceHopEvent += this.RegisterCommand;
            driveQueue.ResolveSolution += this.IncreaseConnection;
            driveQueue.SearchProcess += this.QuoteForm;
            driveQueue.DetachConfig += this.CloseNode;
            driveQueue.DisposeWindow += this.RebuildBuilder;
            // These three change events keep the persisted session row or the route display in
            // step with the collector.
            driveQueue.ConfigurationChanged += this.QuoteVector;
            driveQueue.TraceIntervalChanged += this.DisableFunction;
            driveQueue.FinalHopOnlyChanged += this.ReplaceAssistant;
            driveQueue.JoinCondition += this.FreeTreeNode;
            // TryAdd ignores a duplicate CollectorID. The earlier collector stays in the
            // dictionary, while this one is still set up and returned.
            if (reasonEnabled == CollectorMode.Sentinel)
            {
                this.bdz.TryAdd(driveQueue.CollectorID, driveQueue);
            }
            else
            {
                this.Collectors.TryAdd(driveQueue.CollectorID, driveQueue);
            }
            if (reasonEnabled == CollectorMode.Magneto)
            {
                driveQueue.Entities.Routes.ShowIcon(-1L);
            }
            else
            {
                driveQueue.Entities.Routes.ShowIcon(0L);
            }
            // CollectorCreated fires before the mode-specific IDs are assigned, so handlers see
            // Magneto and Sentinel collectors before SentinelID or MagnetoID is set.
            if (this.CollectorCreated != null)
            {
                this.CollectorCreated(driveQueue);
            }
            // Magneto needs both a sentinel ID and a magneto ID. These checks run after the
            // collector has been stored and CollectorCreated raised.
            if (reasonEnabled == CollectorMode.Magneto)
            {
                if (string.IsNullOrEmpty(lockCache))
                {
                    throw new Exception(EditorOptions.RegisterCommand(91176));
                }
                if (string.IsNullOrEmpty(categoryEnabled))
                {
                    throw new Exception(EditorOptions.RegisterCommand(91301));
                }
                driveQueue.SentinelID = lockCache;
                driveQueue.HubSentinelID = queryCollection;
                driveQueue.MagnetoID = categoryEnabled;
                this.magHubService.SetupCollectorAsMagneto(driveQueue);
            }
            else
            {
                // Sentinel needs only a sentinel ID. Local mode needs no IDs and gets no MagHub
                // setup.
                if (reasonEnabled == CollectorMode.Sentinel)
                {
                    if (string.IsNullOrEmpty(lockCache))
                    {
                        throw new Exception(EditorOptions.RegisterCommand(91424));
                    }
                    driveQueue.SentinelID = lockCache;
                    driveQueue.HubSentinelID = queryCollection;
                    this.magHubService.SetupCollectorAsSentinel(driveQueue);
                }
            }
            return driveQueue;
        }
        /// <summary>
        /// Fired when a collector's configuration changes. The collector is looked up again by ID
        /// through AddToolbox and its session row is rewritten by ShowToolbox; an ID with no
        /// collector is ignored.
        /// </summary>
        private void QuoteVector(IConfigurationChangedArgs reasonEnabled)
        {
            Collector driveQueue = this.AddToolbox(reasonEnabled.CollectorID);
            if (driveQueue != null)
            {
                this.ShowToolbox(driveQueue);
            }
        }
        /// <summary>
        /// Works like QuoteVector, but for trace interval changes, so the stored TraceInterval
        /// follows the collector.
        /// </summary>
        private void DisableFunction(ITraceIntervalChangedArgs reasonEnabled)
        {
            Collector driveQueue = this.AddToolbox(reasonEnabled.CollectorID);
            if (driveQueue != null)
            {
                this.ShowToolbox(driveQueue);
            }
        }
        /// <summary>
        /// On a final-hop-only change, the collector's ShowIcon receives the inverse of
        /// IsTracingFullRoute. No session row is written.
        /// </summary>
        private void ReplaceAssistant(IFinalHopOnlyChangedArgs reasonEnabled)
        {
            Collector driveQueue = this.AddToolbox(reasonEnabled.CollectorID);
            if (driveQueue != null)
            {
                driveQueue.ShowIcon.DisconnectCondition(!driveQueue.IsTracingFullRoute);
            }
        }
        /// <summary>
        /// Counts only Collectors, so a server holding only Sentinel collectors reports false.
        /// </summary>
        public bool HasAnyCollectors()
        {
            ConcurrentDictionary<string, Collector> collectors = this.Collectors;
            if (collectors == null)
            {
                return false;
            }
            return collectors.Count > 0;
        }
        /// <summary>
        /// Throwing before handing the exception on gives it a stack trace, so CloseOutline
        /// subscribers receive it with StackTrace populated.
        /// </summary>
        public void ThrowTextException()
        {
            try
            {
                throw new Exception(EditorOptions.RegisterCommand(91551));
            }
            catch (Exception ex)
            {
                this.CloseOutline(ex);
            }
        }
        /// <summary>
        /// Like HasAnyCollectors, this excludes the Sentinel collectors held in bdz.
        /// </summary>
        public int CollectorCount()
        {
            ConcurrentDictionary<string, Collector> collectors = this.Collectors;
            if (collectors == null)
            {
                return 0;
            }
            return collectors.Count;
        }
        public int RunningCollectorCount()
        {
            ConcurrentDictionary<string, Collector> collectors = this.Collectors;
            if (collectors == null)
            {
                return 0;
            }
            // Status is read for each entry during enumeration, so the count reflects each
            // collector at the moment it is visited rather than at a single instant.
            return collectors.Count((KeyValuePair<string, Collector> reasonEnabled) => reasonEnabled.Value.Status == CollectorStatus.Running);
        }
        /// <summary>
        /// Writes the collector's session row. Non-sentinel collectors are skipped when primarySquad is not
        /// set, while sentinel collectors always use secondarySquad's DbID.
        /// </summary>
        private void ShowToolbox(Collector reasonEnabled)
        {
            if (reasonEnabled.aya != CollectorMode.Sentinel && this.primarySquad == null)
            {
                return;
            }
            // Example: a 2.5 s interval is stored as TraceInterval 2500; the cast to int drops any
            // fractional millisecond.
            int num = (reasonEnabled.aya == CollectorMode.Sentinel) ? this.secondarySquad.DbID : this.primarySquad.DbID;
            SquadSession squadSession = new SquadSession
            {
                ConfigID = (reasonEnabled.ConfigurationID ?? Guid.Empty.ToString()),
                TraceInterval = (int)reasonEnabled.GetTraceInterval().TotalMilliseconds,
                SquadDbID = num,
                SessionID = reasonEnabled.SessionID,
                RunningState = ((reasonEnabled.Status == CollectorStatus.Running) ? 1 : 0)
            };
            SquadSession session = squadSession;
            // RunningState is 1 for Running and 0 otherwise, and AdminPaused then overrides the 0
            // with 2.
            if (reasonEnabled.Status == CollectorStatus.AdminPaused)
            {
                session.RunningState = 2;
            }
            // The row is rebuilt from scratch on each call, so every field reflects the
            // collector's current state.
            this.builderEvents.MasterStorage.SquadStorage.SearchStore(session);
        }
        /// <summary>
        /// A null ID returns null without a lookup. Other IDs go through AddToolbox, whose null
        /// result callers here treat as no match.
        /// </summary>
        public ICollector GetCollectorByID(string collectorID)
        {
            if (collectorID != null)
            {
                return this.AddToolbox(collectorID);
            }
            return null;
        }
        /// <summary>
        /// Runs synchronously and wraps the result in a completed task, so any exception is thrown
        /// by this call rather than when the task is awaited.
        /// </summary>
        public Task<ICollector> GetCollectorByIDAsync(string collectorID)
        {
            return Task.FromResult<ICollector>(this.GetCollectorByID(collectorID));
        }
        /// <summary>
        /// Looks the collector up by session ID, using the same RegisterRegistry lookup as
        /// ProcessAspect.
        /// </summary>
        public string GetCollectorIDBySessionID(string sessionID)
        {
            Collector driveQueue = this.RegisterRegistry(sessionID);
            if (driveQueue == null)
            {
                return null;
            }
            return driveQueue.CollectorID;
        }
        public Collector ProcessAspect(string reasonEnabled)
        {
            return this.RegisterRegistry(reasonEnabled);
        }
        /// <summary>
        /// Always creates a Local collector with no MagHub IDs and returns its CollectorID rather
        /// than the collector.
        /// </summary>
        public string CreateNewTrace(string targetDescription, IPAddress targetIP, string targetHostname, string configID, TimeSpan traceInterval, string newSessionID, bool autoStart)
        {
            return this.JoinOutline(targetDescription, targetIP, targetHostname, configID, traceInterval, newSessionID, 0L, CollectorMode.Local, null, null, 0L, autoStart).CollectorID;
        }
        /// <summary>
        /// Completes synchronously, like GetCollectorByIDAsync.
        /// </summary>
        public Task<string> CreateNewTraceAsync(string targetDescription, IPAddress targetIP, string targetHostname, string configID, TimeSpan traceInterval, string newSessionID, bool autoStart)
        {
            return Task.FromResult<string>(this.CreateNewTrace(targetDescription, targetIP, targetHostname, configID, traceInterval, newSessionID, autoStart));
        }
        /// <summary>
        /// Parameters in order are: target description, IP, hostname, config ID, interval, session
        /// ID, the long passed to the Collector constructor, mode, magneto ID, sentinel ID, hub
        /// sentinel ID and autoStart.
        /// </summary>
        private Collector JoinOutline(string reasonEnabled, IPAddress previousAddress, string dataMap, string categoryEnabled, TimeSpan lockCache, string queryCollection, long currentGenerator, CollectorMode lastUserData, string optionsSet, string parentContainer, long nextManager, bool colorCollection)
        {
            // For a Local collector given a session ID with persistence on, DeleteSession runs on
            // that ID before the new collector is built with it.
            if (!string.IsNullOrEmpty(queryCollection) && this.IsPersistenceInitialized() && lastUserData == CollectorMode.Local)
            {
                string text = this.DeleteSession(queryCollection);
            }
            Collector driveQueue = this.PublishImage(lastUserData, queryCollection, currentGenerator, optionsSet, parentContainer, nextManager);
            // A null config ID keeps the DefaultConfigurationID set by PublishImage.
            if (categoryEnabled != null)
            {
                driveQueue.SetConfiguration(categoryEnabled);
            }
            // The description is trimmed before any use, so a null description throws here.
            // Persistence and SplitEditor both receive the trimmed text.
            reasonEnabled = reasonEnabled.Trim();
            TimeSpan timeSpan = lockCache;
            TimeSpan timeSpan2 = default(TimeSpan);
            // The requested interval replaces the default only when
            // DatabaseCollection.RegisterCommand accepts it against the value
            // ActivatorTree.RegisterCommand writes into timeSpan2; otherwise DefaultTraceInterval
            // stays.
            ActivatorTree.RegisterCommand(ref timeSpan2);
            if (DatabaseCollection.RegisterCommand(timeSpan, timeSpan2))
            {
                driveQueue.TraceInterval = lockCache;
            }
            if (this.IsPersistenceInitialized())
            {
                // The package is built from the collector's SessionID, the trimmed target, the
                // three MagHub IDs, currentGenerator, the mode and the inverse of
                // IsTracingFullRoute.
                PackageService packageService = this.builderEvents.QuoteForm(driveQueue.SessionID, reasonEnabled, optionsSet, parentContainer, nextManager, currentGenerator, lastUserData, !driveQueue.IsTracingFullRoute);
                string ip = reasonEnabled;
                packageService.OriginalTarget = ip.Split(new char[]
                {
                    ' '
                }, 2).FirstOrDefault<string>();
                // Sentinel and Magneto sessions always persist locally. Other sessions use
                // PersistAndShare only when the server's ad-hoc setting starts new sessions in
                // ad-hoc mode.
                if (lastUserData == CollectorMode.Sentinel || lastUserData == CollectorMode.Magneto)
                {
                    packageService.InsertToolbar(SessionPersistenceMode.PersistLocally);
                }
                else
                {
                    SessionPersistenceMode dev = PingServer.SettingStorage.GetServerSettings().AdHocSettings.StartNewSessionsAdHocMode ? SessionPersistenceMode.PersistAndShare : SessionPersistenceMode.PersistLocally;
                    packageService.InsertToolbar(dev);
                }
                // The stored setting is cast directly to DynamicDnsMode, so its numeric values
                // must match that enum.
                DynamicDnsMode droType = (DynamicDnsMode)PingServer.SettingStorage.GetServerSettings().DynamicDnsSettings.UpdateMode;
                packageService.SaveFunction(droType);
                driveQueue.AggregateRequests = packageService.AggregateSampleRequests;
                // The package is attached and AggregateRequests copied before SplitEditor sets the
                // target.
                driveQueue.InsertToolbar(packageService);
                driveQueue.SplitEditor(reasonEnabled, previousAddress, dataMap);
                if (lastUserData == CollectorMode.Sentinel || lastUserData == CollectorMode.Magneto)
                {
                    // Entities is locked while the package stores the collector's entities and
                    // hosts for MagHub modes, so other code that locks the same object cannot
                    // change them mid-save.
                    lock (driveQueue.Entities)
                    {
                        bool flag = packageService.SearchStore(driveQueue.Entities, driveQueue.Hosts, true);
                    }
                }
            }
            else
            {
                // Without persistence the collector still needs its target.
                driveQueue.SplitEditor(reasonEnabled, previousAddress, dataMap);
            }
            // Start runs before ShowToolbox, so the session row records the status Start produced.
            // With autoStart false, the row reflects the collector's initial status.
            if (colorCollection)
            {
                CollectorStatus collectorStatus = driveQueue.Start();
            }
            this.ShowToolbox(driveQueue);
            // Sentinel collectors are never passed to registryEditor.
            if (lastUserData != CollectorMode.Sentinel && this.registryEditor != null)
            {
                this.registryEditor.ShowIcon(driveQueue, driveQueue.ReduceControl, 0);
            }
            return driveQueue;
        }
        /// <summary>
        /// ResolveWindow receives true as its second argument. A session that yields no collector
        /// returns null; otherwise its CollectorID is returned.
        /// </summary>
        public string LoadSession(string sessionID)
        {
            Collector driveQueue = this.ResolveWindow(sessionID, true);
            if (driveQueue == null)
            {
                return null;
            }
            return driveQueue.CollectorID;
        }
    }
}
