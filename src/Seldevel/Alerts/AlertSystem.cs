/*
 * Runs the alert engine. It keeps alert, condition and action configs, plus host and IP-mask
 * bindings, in one AlertConfigCollections guarded by a reader-writer lock, and starts Alerts for
 * the bindings that apply to hosts of open collector sessions. Collector events drive
 * EnsureRunningAlertsForHost, which builds each alert through CreateAlertFromConfig from the
 * registered condition and action factories, so factories must be registered before any alert is
 * built. Edits go to the optional AlertStorage first, then into the in-memory collections; running
 * alerts under the touched alert ID are stopped, unlisted and, after config edits, rebuilt. Fired
 * actions become log entries or client events, and without a storage the IDs and the log live in
 * memory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Utils;
using Seldevel.Model;
using Jint;
using MetaUI;
using Remoting;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Settings;
using Seldevel.Settings.Server;
using CoreLib;

namespace Seldevel.Alerts
{
    public class AlertSystem : RemotableService, IAlertSystem
    {
        public AlertSystem(AlertStorage storage, PingServer pingServer, ILicenseService licenseService, IServerTransport transport) : base(transport, L.AlertSystemServiceName, true)
        {
            LicenseService = licenseService;
            this._storage = storage;
            // With no storage, an empty AlertConfigCollections is used and all edits stay in
            // memory; with one, the collections come from its ReduceControl.
            this.__configCollections = _storage?.ReduceControl() ?? new AlertConfigCollections();
            _pingServer = pingServer;
            // Collectors created after this point get the status, host-created and hosts-loaded
            // handlers through PingServer_CollectorCreated.
            pingServer.CollectorCreated += PingServer_CollectorCreated;
        }

        public event ClientAlertActionFiredHandler ClientAlertActionFired;

        public event ClientAlertActionTestedHandler ClientAlertActionTested;

        /// <summary>
        /// Alerts that have been started. EnsureRunningAlertsForHost skips alert, session and host
        /// triples already listed here, so that path starts each triple once. It is guarded by
        /// locker together with __configCollections.
        /// </summary>
        private readonly List<Alert> __runningAlerts = new List<Alert>();

        /// <summary>
        /// Guards both __configCollections and __runningAlerts. ReaderWriterLockSlim is
        /// non-recursive by default, so a lambda passed to the Read/Modify helpers must not call
        /// another helper, or it throws LockRecursionException.
        /// </summary>
        private readonly ReaderWriterLockSlim locker = new ReaderWriterLockSlim();

        public int GetAlertConfigCount()
        {
            return ReadConfigsLocked(config => config.AlertConfigs.Count);
        }
        
        /// <summary>
        /// Public write entry. The lambda sees only the collections, not the running alerts.
        /// </summary>
        public void ModifyConfigsLocked(Action<AlertConfigCollections> modifyFunc)
        {
            locker.EnterWriteLock();
            try
            {
                modifyFunc(__configCollections);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Overload that also hands over the running-alert list, so adding or removing a running
        /// alert happens under the same write lock as config edits.
        /// </summary>
        private void ModifyConfigsLocked(Action<AlertConfigCollections, List<Alert>> modifyFunc)
        {
            locker.EnterWriteLock();
            try
            {
                modifyFunc(__configCollections, __runningAlerts);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Runs under the shared read lock. The lambda should materialize what it returns (ToList),
        /// because a lazy sequence is enumerated after the lock has been released.
        /// </summary>
        private T ReadConfigsLocked<T>(Func<AlertConfigCollections, List<Alert>, T> readFunc = null)
        {
            locker.EnterReadLock();
            try
            {
                return readFunc(__configCollections, __runningAlerts);
            }
            finally
            {
                locker.ExitReadLock();
            }
        }
        
        private T ReadConfigsLocked<T>(Func<AlertConfigCollections, T> readFunc)
        {
            locker.EnterReadLock();
            try
            {
                return readFunc(__configCollections);
            }
            finally
            {
                locker.ExitReadLock();
            }
        }

        /// <summary>
        /// Receives errors from alert setup, action tests and the actions themselves.
        /// </summary>
        public event Action<Exception> ContextException;

        /// <summary>
        /// Keyed by type ID. Registration uses Add, so registering the same ID twice throws
        /// ArgumentException.
        /// </summary>
        private Dictionary<string, AlertActionType> _alertActionFactories = new Dictionary<string, AlertActionType>();

        private Dictionary<string, AlertConditionType> _alertConditionFactories = new Dictionary<string, AlertConditionType>();

        private PingServer _pingServer;

        private AlertStorage _storage;

        /// <summary>
        /// Per-thread flag that FinishAlert sets. CreateAlertFromConfig reads it on the same thread
        /// to give new alerts their starting condition state.
        /// </summary>
        private readonly ThreadLocal<bool> _addingNewAlertFlag = new ThreadLocal<bool>();

        private AlertConfigCollections __configCollections;

        public PingServer PingServer
        {
            get { return _pingServer; }
        }

        public ILicenseService LicenseService { get; private set; }

        public AlertStorage ConfigStorage
        {
            get { return _storage; }
        }

        public Dictionary<string, AlertActionType> AlertActions
        {
            get { return _alertActionFactories; }
        }

        public Dictionary<string, AlertConditionType> AlertConditions
        {
            get { return _alertConditionFactories; }
        }

        public string DefaultAlertConditionType
        {
            // First() throws InvalidOperationException when no condition type is registered. Which
            // entry comes first follows the dictionary's enumeration order.
            get { return AlertConditions.First().Key; }
        }

        public EmailSettings EmailSettings
        {
            get { return PingServer.SettingStorage.GetServerSettings().EmailSettings; }
        }

        public ConditionStateTrigger[] ConditionStateTriggers
        {
            get
            {
                return ConditionStateTrigger.Triggers();
            }
        }

        public void RegisterActionFactory<T>(string typeID, string Name) where T : AlertAction, new()
        {
            AlertActionType actionType = new AlertActionType();
            actionType.ID = typeID;
            actionType.Name = Name;
            actionType.Constructor = () => { return new T(); };
            _alertActionFactories.Add(typeID, actionType);
        }

        public void RegisterConditionFactory<T>(string typeID, string Name) where T : AlertCondition, new()
        {
            AlertConditionType conditionType = new AlertConditionType();
            conditionType.ID = typeID;
            conditionType.Name = Name;
            conditionType.Constructor = () => { return new T(); };
            _alertConditionFactories.Add(typeID, conditionType);
        }

        public void SaveEmailSettings(MetaSettings emailMetaSettings)
        {
            // Writes the meta settings into EmailSettings, then saves what GetServerSettings
            // returns. The edit persists only if both calls reach the same settings object.
            emailMetaSettings.Save(this.EmailSettings);
            PingServer.SettingStorage.SaveServerSettings(PingServer.SettingStorage.GetServerSettings());
        }

        public string TestEmailSettings(MetaSettings emailMetaSettings, string testRecipient)
        {
            // A fresh EmailSettings holds the candidate values, so the test does not write into
            // the server's EmailSettings.
            EmailSettings tempEmailSettings = new EmailSettings();
            emailMetaSettings.Save(tempEmailSettings);
            try
            {
                async Task SendEmailTask()
                {
                    await SmtpUtil.SendEmail(tempEmailSettings, testRecipient, L.EmailFrom, L.EmailSubject, null);
                }
                // Task.Run plus Wait blocks the caller until the send finishes. A failure surfaces
                // wrapped in AggregateException.
                Task.Run(SendEmailTask).Wait();
            }
            catch (Exception ex)
            {
                // Unwraps nested AggregateExceptions so the caller gets the inner send error's
                // message. A null return means the send succeeded.
                while (ex is AggregateException)
                {
                    ex = ex.InnerException;
                }

                return ex.Message;
            }

            return null;
        }

        private void PingServer_CollectorCreated(Collector collector)
        {
            collector.StatusChanged += Collector_StatusChanged;
            collector.HostCreated += Collector_HostCreated;
            collector.OnHostsLoaded += Collector_OnHostsLoaded;
        }

        private void Collector_OnHostsLoaded(Collector collector, Hosts hosts)
        {
            // In free mode no alerts are started for loaded hosts.
            if (LicenseService.GetCurrent().IsFreeMode())
            {
                return;
            }

            // The hosts collection is locked while it is touched. An empty collection ends here,
            // before any config is read.
            lock (hosts)
            {
                if (hosts.Count == 0)
                {
                    return;
                }
            }

            // IDs of hosts that are directly bound to alerts in this collector's session,
            // deduplicated. They are used below only as a membership test.
            IEnumerable<int> alertHostIdsWithAlerts = this.ReadConfigsLocked((AlertConfigCollections c) => 
            {
                return c.SessionHostAlertBindings
                    .Where(binding => binding.SessionID == collector.SessionID)
                    .Select(binding => binding.HostID)
                    .Distinct();
            });

            List<Host> hostsCopy = new List<Host>();
            lock (hosts)
            {
                hostsCopy.AddRange(hosts.GetHostsCopy());
            }
            // A host needs alerts only if it has a direct binding in this session or a matching mask
            // binding, and a valid IP address.
            var masks = this.ReadConfigsLocked((AlertConfigCollections c) => c.HostMaskAlertBindings.Select(binding => binding.IPMask).ToList());
            // The mask list was copied under the read lock with ToList, so this matching runs
            // without holding the lock.
            List<Host> needAlert = hostsCopy.Where(x => (alertHostIdsWithAlerts.Contains(x.HostID) || masks.Any(m => m.Contains(x.IPAddress))) && IPAddressUtil.IsValidAddress(x.IPAddress)).ToList();

            // EnsureRunningAlertsForHost works out the actual alert IDs and skips those already
            // running, so this list only narrows the candidates.
            foreach (Host host in needAlert)
            {
                EnsureRunningAlertsForHost(collector, host);
            }
        }

        private void Collector_HostCreated(Collector collector, Host host)
        {
            // Hosts with an invalid IP address, and any host in free mode, get no alerts here.
            if (IPAddressUtil.IsValidAddress(host.IPAddress))
            {
                if (!LicenseService.GetCurrent().IsFreeMode())
                {
                    EnsureRunningAlertsForHost(collector, host);
                }
            }
        }

        /// <summary>
        /// Starts each alert bound to this host that is not yet running for this collector's
        /// session and this host. Direct bindings match on session and host ID. Mask bindings count
        /// only when the collector has no target host, or when this host is its target. A failure
        /// to build one alert is reported through ContextException, and the loop moves on to the
        /// next ID.
        /// </summary>
        private void EnsureRunningAlertsForHost(Collector collector, Host host)
        {
            var filteredAlertIds = this.ReadConfigsLocked((AlertConfigCollections c, List<Alert> runningAlerts) => 
            {
                // A binding survives only if no running alert has its alert ID together with this
                // collector's session and this host's ID. Example: for host 3 in session A, when
                // alert 5 already runs there, every binding for alert 5 is dropped.
                var bindings = c.SessionHostAlertBindings
                    .Where(binding => runningAlerts.All(alert => alert.AlertID != binding.AlertID 
                                                                 || alert.Collector.SessionID != collector.SessionID
                                                                 || alert.Host.HostID != host.HostID));
                var directHostAlerts = bindings
                    .Where(
                        (binding) => binding.SessionID == collector.SessionID && binding.HostID == host.HostID)
                    .Select((binding) => binding.AlertID)
                    .ToList();
                // Mask bindings apply only when the collector has no target host, or when this
                // host is that target.
                if (collector.TargetHost == null || host.HostID == collector.TargetHost.HostID)
                {
                    var hostMaskBindings = c.HostMaskAlertBindings
                        .Where(binding => runningAlerts.All(alert => alert.AlertID != binding.AlertID 
                                                                     || alert.Collector.SessionID != collector.SessionID
                                                                     || alert.Host.HostID != host.HostID));
                    // A mask binding and a direct binding for the same alert both add its ID; it
                    // stands once in the list.
                    directHostAlerts = directHostAlerts.Concat(hostMaskBindings
                        .Where((binding) => binding.IPMask.Contains(host.IPAddress))
                        .Select((binding) => binding.AlertID)).Distinct().ToList();
                }

                return directHostAlerts;
            });
            foreach (int alertID in filteredAlertIds)
            {
                Alert alert;
                try
                {
                    // With start true, the alert is also added to __runningAlerts, which later
                    // calls filter against.
                    alert = CreateAlertFromConfig(alertID, collector, host, true);
                }
                catch (Exception ex)
                {
                    // The name is looked up only for the message. It is null when the alert config
                    // is missing, which is the case CreateAlertFromConfig throws for.
                    string alertName = this.ReadConfigsLocked((AlertConfigCollections c, List<Alert> alerts) => 
                    {
                        return c.AlertConfigs.FirstOrDefault(ac => ac.ID == alertID)?.Name;
                    });
                    AlertException alertException = new AlertException(L.InitializingAlertErrored + alertName + L.InitializingAlertErroredDetail + ex.Message, ex);
                    ContextException?.Invoke(alertException);
                    continue;
                }
            }
        }

        /// <summary>
        /// Turns a value from the remoting layer into T. An exact T is cast; anything else, such as
        /// an ExpandoObject, is round-tripped through JSON, and properties absent from the JSON
        /// keep their defaults, for example HostID 0. A null argument throws at GetType.
        /// </summary>
        private T ConvertExpando<T>(object expando)
        {
            var type = expando.GetType();
            if (typeof(T) == type)
            {
                return (T) expando;
            }

            ExpandoObjectConverter converter = new ExpandoObjectConverter();
            string json = JsonConvert.SerializeObject(expando, converter);
            return JsonConvert.DeserializeObject<T>(json, new ExpandoObjectConverter());
        }

        /// <summary>
        /// Tests one action against a target host. Client-side actions are not run here:
        /// ClientAlertActionTested is raised and null is returned. Other actions look up the
        /// collector and host and return the action's own test result. Any exception goes to
        /// ContextException and yields an empty string, which callers can tell apart from the null
        /// of the client path.
        /// </summary>
        public string TestAlert(AlertAction alertAction, Alert alert, object testTargetRaw)
        {
            try
            {
                var testTarget = ConvertExpando<AlertTarget>(testTargetRaw);
                int hostID = testTarget.HostID;
                if (alertAction.ClientSide)
                {
                    var args = new ClientAlertActionFiredArgs()
                    {
                        AlertID = alert.AlertID,
                        AlertName = alert.Name,
                        HostID = hostID,
                        SessionID = testTarget.SessionID,
                        AlertActionID = alertAction.ConfigID,
                        AlertActionType = alertAction.ActionType,
                        SerializedAlertAction = alertAction.Serialize(),
                    };
                    // Client-side actions are only raised to listeners; nothing is performed on
                    // the server here.
                    ClientAlertActionTested?.Invoke(args);
                    return null;
                }
                var collector = PingServer.GetCollector(testTarget.SessionID);
                var host = collector.GetHost(hostID);
                return alertAction.TestAlert(alert, collector, host);
            }
            catch (Exception e)
            {
                ContextException(e);
                return string.Empty;
            }
        }

        public void TriggerContextException(Exception ex)
        {
            ContextException(ex);
        }

        /// <summary>
        /// Creates an action from its registered factory, fills it from the string form of
        /// ConfigData through SettingsBase.DeserializeInto, then Init wires it to this system. An
        /// unknown ActionType throws AlertException, which EnsureRunningAlertsForHost reports
        /// instead of starting the alert.
        /// </summary>
        public AlertAction ConstructAlertAction(Alert alert, AlertActionConfig config, Collector collector, Host host)
        {
            if (!_alertActionFactories.TryGetValue(config.ActionType, out AlertActionType factory))
            {
                throw new AlertException(L.InvalidAlertActionType + config.ActionType + L.CreatingAlertAction);
            }

            AlertAction action = factory.Constructor();
            SettingsBase.DeserializeInto(config.ConfigData.ToString(), action);
            action.Init(PingServer, LicenseService, this, alert, config, collector, host);
            // Forwards the action's own errors to this system's ContextException.
            action.ContextException += ex =>
            {
                this.ContextException(ex);
            };
            return action;
        }

        public AlertCondition ConstructAlertCondition(Alert alert, AlertConditionConfig config, Collector collector, Host host)
        {
            if (!_alertConditionFactories.TryGetValue(config.ConditionType, out AlertConditionType factory))
            {
                throw new AlertException(L.ConditionTypeNoLongerExists + config.ConditionType + L.CreatingAlertCondition);
            }
            AlertCondition condition = factory.Constructor();
            // Each condition gets its own Jint Engine, so script state is not shared between
            // conditions.
            Engine engine = new Engine();
            SettingsBase.DeserializeInto(config.ConfigData.ToString(), condition);
            condition.Init(alert, config, collector, host, PingServer, engine);
            return condition;
        }

        /// <summary>
        /// Builds an Alert for alertID on the given collector and host from the stored alert,
        /// condition and action configs. With start true it hooks the alert's events, starts it and
        /// lists it as running. A missing config schedules background removal of this host's
        /// binding and of every mask binding for the ID, then throws. GetAlertByID passes a null
        /// collector and host with start false.
        /// </summary>
        private Alert CreateAlertFromConfig(int alertID, Collector collector, Host host, bool start)
        {
            AlertConfig alertConfig = this.ReadConfigsLocked((config) => 
            {
                return config.AlertConfigs.SingleOrDefault(c => c.ID == alertID);
            });
            if (alertConfig == null)
            {
                // The cleanup runs on another task while this method throws at once, so the caller
                // can see the exception before the bindings are gone.
                Task.Run(() => 
                {
                    var binding = this.ReadConfigsLocked((c) =>
                    {
                        return c.SessionHostAlertBindings.FirstOrDefault(b => 
                            b.AlertID == alertID && b.SessionID == collector.SessionID && b.HostID == host.HostID);
                    });
                    if (binding != null)
                    {
                        _storage?.ProcessResource(alertID.ToString());
                        this.ModifyConfigsLocked(c => c.SessionHostAlertBindings.Remove(binding));
                    }
        
                    // Every mask binding with this alert ID is removed.
                    var mask = this.ReadConfigsLocked(c => c.HostMaskAlertBindings.FirstOrDefault(x => x.AlertID == alertID));
                    if (mask != null)
                    {
                        _storage?.DisconnectCondition(alertID.ToString());
                        this.ModifyConfigsLocked(c => c.HostMaskAlertBindings.RemoveAll(x => x.AlertID == alertID));
                    }
                });
                throw new AlertException(L.ErrorLoadingAlertDeletingBindings + alertID + L.ForThisHost + host?.FullDisplayName);
            }

            // Take(1) followed by Single: no matching condition config makes Single throw
            // InvalidOperationException. If several configs share the ID, the first one is used.
            AlertCondition alertCondition = this.ReadConfigsLocked((config) =>
            {
                return config.ConditionConfigs.Where(c => c.ID == alertConfig.ConditionID).Take(1).ToList();
            }).Select((c) => ConstructAlertCondition(null, c, collector, host)).Single();

            if (_addingNewAlertFlag.Value)
            {
                alertCondition.CurrentConditionState = XmlFileLoader.previousAddress;
            }

            List<AlertAction> alertActions = this.ReadConfigsLocked((config) => 
            {
                // Actions come in ActionsConfigs order, not ActionIDs order. Listed IDs with no
                // config are left out without an error.
                return config.ActionsConfigs.Where(c => alertConfig.ActionIDs.Contains(c.ID)).ToList();
            }).Select((a) => ConstructAlertAction(null, a, collector, host)).ToList();


            Alert alert = new Alert(this, alertConfig, collector, host, alertCondition, alertActions);

            try
            {
                if (start)
                {
                    alert.ClientAlertActionFired += Alert_ClientAlertActionFired;
                    alert.AlertActionFired += Alert_AlertActionFired;
                    alert.AlertLogEventAction += Alert_LogEventAction;
                    alert.Start();

                    // Added only after Start returns, so an alert whose Start throws is not listed
                    // as running.
                    ModifyConfigsLocked((c, runningAlerts) => { runningAlerts.Add(alert); });
                }
                return alert;
            }
            catch (Exception ex)
            {
                // When the collector's ReportError returns true, the alert is returned without
                // being listed as running. Otherwise the exception propagates to the caller.
                if (host != null && collector != null)
                {
                    if (collector.ReportError(L.AlertErrorWith + alert.Name + L.LoadingTheHostOf + host.FullDisplayName + L.ColonWithNewLine + ex.Message))
                    {
                        return alert;
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Logs a message from an action. No change flag arrives here, so the condition's current
        /// state decides: dataMap gives FailChanged, and any other state gives PassChanged.
        /// </summary>
        private void Alert_LogEventAction(Alert alert, AlertAction action, string message)
        {
            ConditionTriggeredState conditionStateTrigger;
            if (alert.Condition.CurrentConditionState == XmlFileLoader.dataMap)
            {
                conditionStateTrigger = ConditionTriggeredState.FailChanged;
            }
            else
            {
                conditionStateTrigger = ConditionTriggeredState.PassChanged;
            }
            AlertLogEntry entry = new AlertLogEntry
            {
                AlertID = alert.AlertID,
                AlertActionID = action.ConfigID,
                AlertActionType = action.ActionType,
                AlertConditionID = alert.Condition.ConfigID,
                SessionID = alert.Collector.SessionID,
                HostID = alert.Host.HostID,
                Timestamp = DateTime.UtcNow,
                ConditionState = conditionStateTrigger,
                ActionDesc = message
            };
            // 1000 is the cap passed on to AddLogEntry.
            AddLogEntry(entry, 1000);
        }

        private void Alert_AlertActionFired(Alert alert, AlertAction action, AlertCondition condition, XmlFileLoader state, bool conditionDidChange, ITraceEventArgs traceEventArgs)
        {
            ConditionTriggeredState conditionStateTrigger;
            // Four outcomes from two inputs. dataMap with a change gives FailChanged, and without
            // one FailAlreadyFailed. Any other state gives PassChanged or PassAlreadyPassed.
            if (state == XmlFileLoader.dataMap)
            {
                conditionStateTrigger = conditionDidChange ? ConditionTriggeredState.FailChanged : ConditionTriggeredState.FailAlreadyFailed;
            }
            else
            {
                conditionStateTrigger = conditionDidChange ? ConditionTriggeredState.PassChanged : ConditionTriggeredState.PassAlreadyPassed;
            }
            AlertLogEntry entry = new AlertLogEntry
            {
                AlertID = alert.AlertID,
                AlertActionID = action.ConfigID,
                AlertActionType = action.ActionType,
                AlertConditionID = condition.ConfigID,
                SessionID = alert.Collector.SessionID,
                HostID = alert.Host.HostID,
                Timestamp = DateTime.UtcNow,
                ConditionState = conditionStateTrigger,
                ActionDesc = action.LastPerformResultDescription
            };
            AddLogEntry(entry, 1000);
        }

        /// <summary>
        /// Client-side actions are carried out by listeners. The action is serialized and raised
        /// with the passed and changed flags; passed is true only for the previousAddress state.
        /// </summary>
        private void Alert_ClientAlertActionFired(Alert alert, AlertAction action, AlertCondition condition, XmlFileLoader state, bool conditionChanged, ITraceEventArgs traceEventArgs)
        {
            var args = new ClientAlertActionFiredArgs()
            {
                AlertID = alert.AlertID,
                AlertName = alert.Name,
                HostID = alert.Host.HostID,
                SessionID = alert.Collector.SessionID,
                AlertActionID = action.ConfigID,
                AlertActionType = action.ActionType,
                SerializedAlertAction = action.Serialize(),
                ConditionStatePassed = state == XmlFileLoader.previousAddress,
                ConditionStateChanged = conditionChanged,
                TraceEventArgs = traceEventArgs,
            };
            ClientAlertActionFired?.Invoke(args);
        }

        private void Collector_StatusChanged(ICollectorStatusEventArgs status)
        {
            if (status.NewStatus == CollectorStatus.Closed)
            {
                // Only the Closed status removes the collector. Its status and host-created
                // handlers are detached from it when the removal returns it.
                var collector = _pingServer.RemoveCollector(status.CollectorID);
                if (collector != null)
                {
                    collector.StatusChanged -= Collector_StatusChanged;
                    collector.HostCreated -= Collector_HostCreated;
                }
            }
        }

        /// <summary>
        /// Saves one alert's config bundle, then restarts the alerts running under its ID so they
        /// use the new config. Without storage, NumberInMemory first gives new configs their IDs,
        /// because the collections and the restart look configs up by ID.
        /// </summary>
        private void UpsertAlertComponentConfigBundle(AlertComponentConfigBundle configBundle)
        {
            if (_storage != null)
                _storage.RegisterCommand(configBundle);
            else
                NumberInMemory(configBundle);
            ModifyConfigsLocked((c) => 
            {
                c.UpsertComponentConfigBundle(configBundle);
            });
            // Copied to a list so the stop and rebuild below run outside the read lock;
            // CreateAlertFromConfig takes the locks itself.
            var runningAlertsToUpdate = this.ReadConfigsLocked((c, runningAlerts) => 
            {
                return runningAlerts.Where(a => a.AlertID == configBundle.AlertConfig.ID).ToList();
            });
            runningAlertsToUpdate.ForEach(a => 
            {
                // The old instance is stopped and unlisted before a new one is created and listed,
                // with the same collector and host.
                a.Stop();
                this.ModifyConfigsLocked((c, runningAlerts) => 
                {
                    runningAlerts.Remove(a);
                });
                var newAlert = this.CreateAlertFromConfig(a.AlertID, a.Collector, a.Host, true);
            });
        }

        /// <summary>
        /// One counter for the IDs of in-memory log entries, configs and mask bindings, starting at
        /// 1. Interlocked.Increment keeps it unique across threads, so an ID never repeats across
        /// these kinds.
        /// </summary>
        private int _lastMemoryID;

        private readonly List<AlertLogEntry> _memoryLog = new List<AlertLogEntry>();

        /// <summary>
        /// Writes the log entry to the config store, or without one to the in-memory log; both
        /// keep the newest maxEntries.
        /// </summary>
        private void AddLogEntry(AlertLogEntry entry, int maxEntries)
        {
            if (_storage != null)
            {
                _storage.SearchProcess(entry, maxEntries);
                return;
            }
            lock (_memoryLog)
            {
                entry.ID = Interlocked.Increment(ref _lastMemoryID);
                _memoryLog.Add(entry);
                // Trims from the front. With maxEntries 1000 and 1001 entries, RemoveRange(0, 1)
                // drops the oldest; Math.Max makes the count 0 while the log is under the cap.
                _memoryLog.RemoveRange(0, Math.Max(0, _memoryLog.Count - maxEntries));
            }
        }

        /// <summary>
        /// Without a config store (the engine runs without its session store) a new condition,
        /// action or alert config gets its ID here, as the store's inserts give it.
        /// </summary>
        private void NumberInMemory(AlertComponentConfigBundle bundle)
        {
            // An ID of 0 marks a new config; existing IDs are kept. Example: with the counter at
            // 10, a bundle with condition ID 0 and action IDs 0 and 7 gets condition 11, actions
            // 12 and 7, and alert 13. The alert's ConditionID becomes 11 and its ActionIDs become
            // 12 and 7.
            if (bundle.ConditionConfig.ID == 0)
                bundle.ConditionConfig.ID = Interlocked.Increment(ref _lastMemoryID);
            foreach (AlertActionConfig actionConfig in bundle.ActionConfigs.Where(a => a.ID == 0))
                actionConfig.ID = Interlocked.Increment(ref _lastMemoryID);
            bundle.AlertConfig.ConditionID = bundle.ConditionConfig.ID;
            bundle.AlertConfig.ActionIDs = bundle.ActionConfigs.Select(a => a.ID).ToList();
            if (bundle.AlertConfig.ID == 0)
                bundle.AlertConfig.ID = Interlocked.Increment(ref _lastMemoryID);
        }

        /// <summary>
        /// Replaces the condition with a fresh instance from the factory. Init is not called on it
        /// here.
        /// </summary>
        public void SetCondition(Alert alert, string conditionType)
        {
            if (string.IsNullOrEmpty(conditionType))
            {
                throw new ArgumentException(L.SetConditionError);
            }
            if (!_alertConditionFactories.TryGetValue(conditionType, out var factory))
            {
                throw new ArgumentException(L.NoConditionTypeWithName + conditionType + " ");
            }
            alert.Condition = factory.Constructor();
        }

        /// <summary>
        /// Builds an unsaved alert in memory with one condition and one action of the given types.
        /// Nothing is stored or started here; FinishAlert does that. An unknown action type throws,
        /// and the message lists the registered types.
        /// </summary>
        public Alert CreateNewAlert(string actionType, string conditionType)
        {
            Alert alert = new Alert(this);

            SetCondition(alert, conditionType);

            if (!_alertActionFactories.TryGetValue(actionType, out var actionFactory))
            {
                var allActions = string.Join(", ", _alertActionFactories.Keys);
                throw new ArgumentException(L.NoActionTypeWithName + actionType + L.AvailableActionTypes + allActions);
            }
            AlertAction action = actionFactory.Constructor();
            action.Alert = alert;
            action.ContextException += (ex) =>
            {
                ContextException(ex);
            };
            alert.Actions.Add(action);
            alert.alertSystem = this;

            return alert;
        }

        public Collector GetCollectorBySessionID(string sessionID)
        {
            return _pingServer.FindCollector(sessionID);
        }

        public void AddHostsToAlert(int alertID, object rawTargets)
        {
            // Targets already bound to this alert are skipped, so repeated calls add no duplicate
            // bindings for them.
            IEnumerable<AlertTarget> targets = ((IEnumerable<object>)rawTargets).Cast<object>().Select(x => ConvertExpando<AlertTarget>(x));
            List<SessionHostAlertBinding> hostBindingsCopy = this.ReadConfigsLocked((AlertConfigCollections c) => { return c.SessionHostAlertBindings.ToList(); });
            foreach (AlertTarget target in targets.Where((x) => !hostBindingsCopy.Any((y) => y.SessionID == x.SessionID && y.HostID == x.HostID && y.AlertID == alertID)))
            {
                var binding = new SessionHostAlertBinding()
                {
                    AlertID = alertID,
                    SessionID = target.SessionID,
                    HostID = target.HostID
                };
                // The binding goes to storage before the in-memory list. The alert then starts at
                // once if the session's collector and the host are present.
                _storage?.QuoteForm(binding);
                this.ModifyConfigsLocked((c) => { c.SessionHostAlertBindings.Add(binding); });
                var collector = _pingServer.FindCollector(target.SessionID);
                var host = collector?.GetHost(target.HostID);
                if (host != null)
                {
                    this.EnsureRunningAlertsForHost(collector, (Host)host);
                }
            }
        }

        /// <summary>
        /// Single-target form of AddHostsToAlert, with the same duplicate check.
        /// </summary>
        public void AddHostToAlert(int alertID, string sessionID, int hostID)
        {
            var existingBinding = this.ReadConfigsLocked((c) => 
            { 
                return c.SessionHostAlertBindings.FirstOrDefault(b => 
                                            b.AlertID == alertID && b.SessionID == sessionID && b.HostID == hostID); 
            });
            if (existingBinding == null)
            {
                var binding = new SessionHostAlertBinding()
                {
                    AlertID = alertID,
                    SessionID = sessionID,
                    HostID = hostID
                };
                _storage?.QuoteForm(binding);
                this.ModifyConfigsLocked((c) => { c.SessionHostAlertBindings.Add(binding); });
                var collector = _pingServer.FindCollector(sessionID);
                if (collector != null)
                {
                    var host = collector.GetHost(hostID);
                    if (host != null)
                    {
                        this.EnsureRunningAlertsForHost(collector, (Host)host);
                    }
                }
            }
        }

        /// <summary>
        /// For each matching binding: delete it from storage and memory, then stop and unlist the
        /// alerts running on that host under this alert ID. Targets with no binding are ignored.
        /// </summary>
        public void RemoveHostsFromAlert(int alertID, object rawTargets)
        {
            IEnumerable<AlertTarget> targets = ((IEnumerable<object>)rawTargets).Cast<object>().Select(x => ConvertExpando<AlertTarget>(x));
            var currentBindingsCopy = this.ReadConfigsLocked((c) => 
            { 
                return c.SessionHostAlertBindings.Where(x => alertID == x.AlertID && targets.Any(y => x.SessionID == y.SessionID && y.HostID == x.HostID)).ToList();
            });
            foreach (var binding in currentBindingsCopy)
            {
                DeleteHostBinding(binding);
                this.ModifyConfigsLocked(c => c.SessionHostAlertBindings.Remove(binding));
                var host = GetHostByID(binding.SessionID, binding.HostID);
                if (host != null)
                {
                    var retiringAlerts = this.ReadConfigsLocked((c, runningAlerts) => 
                    {
                        // Host is compared by reference, so this matches only running alerts built
                        // on the host object the collector returns now.
                        return runningAlerts.Where(a => a.Host == host && a.AlertID == binding.AlertID).ToList();
                    });
                    foreach (var alert in retiringAlerts)
                    {
                        alert.Stop();
                        this.ModifyConfigsLocked((c, runningAlerts) => 
                        {
                            runningAlerts.Remove(alert);
                        });
                    }
                }
            }
        }

        public void RemoveHostFromAlert(int alertID, string sessionID, int hostID)
        {
            var targetBinding = this.ReadConfigsLocked((c) => 
            {
                return c.SessionHostAlertBindings.FirstOrDefault(b => 
                    b.AlertID == alertID && b.SessionID == sessionID && b.HostID == hostID);
            });
            if (targetBinding != null)
            {
                DeleteHostBinding(targetBinding);
                this.ModifyConfigsLocked((c) => 
                {
                    var removed = c.SessionHostAlertBindings.Remove(targetBinding);
                });
                var host = GetHostByID(targetBinding.SessionID, targetBinding.HostID);
                if (host != null)
                {
                    var retiringAlerts = this.ReadConfigsLocked((config, runningAlerts) => 
                    {
                        return runningAlerts.Where(a => a.Host == host && a.AlertID == targetBinding.AlertID).ToList();
                    });
                    foreach (var alert in retiringAlerts)
                    {
                        alert.Stop();
                        this.ModifyConfigsLocked((a, runningAlerts) => 
                        {
                            var removed = runningAlerts.Remove(alert);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// The store deletes host bindings by alert ID, so the alert's other bindings are written
        /// back (under their own IDs) after this one is gone.
        /// </summary>
        private void DeleteHostBinding(SessionHostAlertBinding binding)
        {
            _storage?.ProcessResource(binding.AlertID.ToString());
            // The in-memory removal must come before the read below, or the deleted binding would
            // be sent back through QuoteForm with the others.
            this.ModifyConfigsLocked(c => c.SessionHostAlertBindings.Remove(binding));
            foreach (var kept in this.ReadConfigsLocked(c => c.SessionHostAlertBindings.Where(b => b.AlertID == binding.AlertID).ToList()))
            {
                _storage?.QuoteForm(kept);
            }
        }

        /// <summary>
        /// Binds an IP mask to an alert: a maskID of 0 adds a binding, another ID rewrites that
        /// one. Alerts start at once on the open sessions' hosts the mask matches (not in free
        /// mode). Returns the mask as stored.
        /// </summary>
        public string AddMaskToAlert(int alertID, int maskID, string mask)
        {
            // The mask text is converted before any storage call or list change.
            var binding = new HostMaskAlertBinding
            {
                ID = maskID,
                AlertID = alertID,
                IPMask = ActivityEventArgsSelectionType.DisconnectCondition(mask)
            };
            if (_storage != null)
                _storage.IncreaseConnection(binding);
            else if (binding.ID == 0)
                binding.ID = Interlocked.Increment(ref _lastMemoryID);
            // RemoveAll by ID followed by Add makes this an upsert. Without storage, a new binding
            // got its ID just above.
            this.ModifyConfigsLocked(c =>
            {
                c.HostMaskAlertBindings.RemoveAll(b => b.ID == binding.ID);
                c.HostMaskAlertBindings.Add(binding);
            });
            if (!LicenseService.GetCurrent().IsFreeMode())
            {
                // Every collector the ping server lists is scanned. Hosts are copied under the
                // Hosts lock, so the matching runs unlocked.
                foreach (Collector collector in _pingServer.OrderAssembly().OfType<Collector>())
                {
                    List<Host> hostsCopy = new List<Host>();
                    lock (collector.Hosts)
                    {
                        hostsCopy.AddRange(collector.Hosts.GetHostsCopy());
                    }
                    foreach (Host host in hostsCopy.Where(h => IPAddressUtil.IsValidAddress(h.IPAddress) && binding.IPMask.Contains(h.IPAddress)))
                    {
                        EnsureRunningAlertsForHost(collector, host);
                    }
                }
            }
            // Returns the mask's string form, which can differ from the text passed in.
            return binding.IPMask.ToString();
        }

        public void FinishAlert(Alert alert, object rawTargets)
        {
            // The flag is this thread's and read in CreateAlertFromConfig, so only the alerts
            // this call starts begin in the Passed state; it is cleared even when saving throws.
            _addingNewAlertFlag.Value = true;
            try
            {
                AlertComponentConfigBundle componentConfigBundle = alert.GetComponentConfigBundle();
                // The bundle is saved first, because AddHostsToAlert needs the alert ID the bundle
                // carries after saving.
                UpsertAlertComponentConfigBundle(componentConfigBundle);
                alert.AlertID = componentConfigBundle.AlertConfig.ID;
                if (rawTargets != null)
                {
                    var rawTargetsArray = ((IEnumerable<object>)rawTargets).Cast<object>().Select(o => ConvertExpando<AlertTarget>(o));
                    // An empty target list adds no bindings.
                    if (rawTargetsArray.Any())
                    {
                        AddHostsToAlert(componentConfigBundle.AlertConfig.ID, rawTargets);
                    }
                }
            }
            finally
            {
                _addingNewAlertFlag.Value = false;
            }
        }

        public void SaveAlertConfigs(IEnumerable<AlertComponentConfigBundle> configBundles)
        {
            foreach (AlertComponentConfigBundle configBundle in configBundles)
            {
                UpsertAlertComponentConfigBundle(configBundle);
            }
        }

        /// <summary>
        /// Null when the session has no collector; otherwise whatever the collector returns for the
        /// ID.
        /// </summary>
        public IHost GetHostByID(string sessionID, int hostID)
        {
            Collector collector = _pingServer.FindCollector(sessionID);
            if (collector == null)
            {
                return null;
            }
            return collector.GetHost(hostID);
        }

        public AlertActionConfig GetActionConfigByID(int configID)
        {
            return this.ReadConfigsLocked((config) => 
            {
                return config.ActionsConfigs.FirstOrDefault(c => c.ID == configID);
            });
        }

        /// <summary>
        /// Builds a fresh, unstarted Alert from the stored configs on each call; it is not the
        /// running instance. An unknown ID throws AlertException.
        /// </summary>
        public Alert GetAlertByID(int id)
        {
            return CreateAlertFromConfig(id, null, null, false);
        }

        /// <summary>
        /// Removes the action from every alert config that lists it and from the running alerts of
        /// those configs, then from the action configs and from storage. Each changed alert config
        /// is passed to the storage's ShowIcon.
        /// </summary>
        public void DeleteAction(int actionID)
        {
            var dependentConfigs = this.ReadConfigsLocked((c) => { return c.AlertConfigs.Where(a => a.ActionIDs.Contains(actionID)).ToList(); });
            foreach (AlertConfig config in dependentConfigs)
            {
                var dependentAlerts = this.ReadConfigsLocked((a, runningAlerts) => { return runningAlerts.Where(alert => alert.AlertID == config.ID).ToList(); });
                // Running alerts lose the action at once; this and the config edit on the object
                // held in the shared collection happen under the write lock.
                this.ModifyConfigsLocked(c =>
                {
                    foreach (Alert alert in dependentAlerts)
                    {
                        var removed = alert.Actions.RemoveAll(a => a.ConfigID == actionID);
                    }
                    config.ActionIDs.Remove(actionID);
                });
                _storage?.ShowIcon(config);
            }
            ModifyConfigsLocked((c) => 
            {
                var removed = c.ActionsConfigs.RemoveAll((a) => a.ID == actionID);
            });
            _storage?.CloneStream(actionID.ToString());
        }

        public void DeleteAlertByID(int id)
        {
            // Running instances are stopped and unlisted before the config is removed, then the ID
            // goes to the storage's SaveFunction.
            var config = this.ReadConfigsLocked((c) => { return c.AlertConfigs.FirstOrDefault(a => a.ID == id); } );
            if (config != null)
            {
                var alertsToStop = this.ReadConfigsLocked((c, runningAlerts) => { return runningAlerts.Where(a => a.AlertID == id).ToList(); });
                foreach (Alert alert in alertsToStop)
                {
                    alert.Stop();
                    this.ModifyConfigsLocked((a, runningAlerts) => 
                    {
                        runningAlerts.Remove(alert);
                    });
                }

                this.ModifyConfigsLocked((c) =>
                {
                    c.AlertConfigs.Remove(config);
                });
                _storage?.SaveFunction(id.ToString());
            }
        
            // Every mask binding for this ID is removed, even when the alert config no longer
            // exists.
            var maskConfig = this.ReadConfigsLocked(c => c.HostMaskAlertBindings.FirstOrDefault(x => x.AlertID == id));
            if (maskConfig != null)
            {
                this.ModifyConfigsLocked(c => c.HostMaskAlertBindings.RemoveAll(x => x.AlertID == id));
                _storage?.DisconnectCondition(id.ToString());
            }
        }

        public bool IsTargetHost(string sessionID, int hostID)
        {
            // False when the session has no collector, when the collector has no target host, or
            // when that target is not a Host.
            Host foundHost = GetCollectorBySessionID(sessionID)?.TargetHost as Host;
            if (foundHost == null)
            {
                return false;
            }

            return foundHost.HostID == hostID;
        }

        /// <summary>
        /// Counts, for each alert config, how many of the given targets have it running. Alerts
        /// running without a config have their host binding removed along the way. Example: alert 5
        /// running on two of three targets gives one entry with Targets 2.
        /// </summary>
        public IEnumerable<AlertConfigWithTargetInfo> GetAlertsForTargets(object rawTargets)
        {
            IEnumerable<AlertTarget> targets = ((IEnumerable<object>)rawTargets).Cast<object>().Select(o => ConvertExpando<AlertTarget>(o));
            Dictionary<AlertConfig, AlertConfigWithTargetInfo> configsCopy = new Dictionary<AlertConfig, AlertConfigWithTargetInfo>();
            // A snapshot of running alerts, not of bindings, so bound but unstarted alerts are not
            // counted.
            var bindingsCopy = this.ReadConfigsLocked((c, running) => { return running.ToList(); } );
            foreach (AlertTarget binding in targets)
            {
                var deadAlertBindings = new List<int>();
                IHost host = GetHostByID(binding.SessionID, binding.HostID);
                foreach (var b in bindingsCopy.Where(x => x.Collector.SessionID == binding.SessionID && x.Host.HostID == binding.HostID))
                {
                    var config = this.ReadConfigsLocked((c) => { return c.AlertConfigs.FirstOrDefault(a => a.ID == b.AlertID); });
                    if (config == null)
                    {
                        deadAlertBindings.Add(b.AlertID);
                    }
                    else if (configsCopy.ContainsKey(config))
                    {
                        configsCopy[config].Targets++;
                    }
                    else
                    {
                        AlertConfigWithTargetInfo newConfig = new AlertConfigWithTargetInfo { Config = config, Targets = 1 };
                        configsCopy.Add(config, newConfig);
                    }
                }
                // Removal waits until this target's scan ends, because RemoveHostFromAlert changes
                // the running list.
                foreach (var alertID in deadAlertBindings)
                {
                    RemoveHostFromAlert(alertID, binding.SessionID, binding.HostID);
                }
            }

            return configsCopy.Select(x => x.Value).ToList();
        }

        /// <summary>
        /// Unlike GetAlertsForTargets, this lists every alert config and counts targets by host
        /// binding, whether or not the alert runs. Mask bindings are attached as they are and are
        /// not matched against the targets.
        /// </summary>
        public IEnumerable<AlertConfigWithTargetInfo> GetAlertConfigsWithTargetInfo(object rawTargets)
        {
            IEnumerable<AlertTarget> targets = ((IEnumerable<object>)rawTargets).Cast<object>().Select(x => ConvertExpando<AlertTarget>(x));
            List<AlertConfigWithTargetInfo> result = new List<AlertConfigWithTargetInfo>();
            var alerts =  this.ReadConfigsLocked((c) => { return c.AlertConfigs.ToList(); });
            foreach (AlertConfig config in alerts)
            {
                var bindings = this.ReadConfigsLocked((c) => { return c.SessionHostAlertBindings.Where(x => x.AlertID == config.ID).ToList(); });
                var hostMaskBindings = this.ReadConfigsLocked(c => c.HostMaskAlertBindings.Where(x => x.AlertID == config.ID).ToList());
                // Example: for targets (A,1), (A,2) and (B,1), bindings for (A,1) and (B,1) give
                // Targets 2.
                var resultConfig = new AlertConfigWithTargetInfo {Config = config, 
                    Targets = targets.Count(x => bindings.Any(y => y.SessionID == x.SessionID && y.HostID == x.HostID))};
                if (hostMaskBindings.Any())
                {
                    foreach (var hostMask in hostMaskBindings)
                    {
                        resultConfig.Masks.Add(hostMask);
                    }
                }

                result.Add(resultConfig);
            }

            return result;
        }

        public string GetMaskFromMaskId(int maskId)
        {
            var mask = this.ReadConfigsLocked(c => c.HostMaskAlertBindings.FirstOrDefault(x => x.ID == maskId));
            // An unknown mask ID gives an empty string.
            return mask?.IPMask?.ToString() ?? "";
        }

        public string GetAlertActionName(string alertActionTypeID)
        {
            // The indexer throws KeyNotFoundException for an unregistered type ID.
            return AlertActions[alertActionTypeID].Name;
        }

        public IEnumerable<AlertLogEntry> GetAlertLogEntries()
        {
            // When a storage is present it is the only log source; the memory log is read only
            // without one. ToList returns a copy, so callers can enumerate it outside the lock.
            if (_storage != null)
                return _storage.SelectEmulator().ToList();
            lock (_memoryLog)
                return _memoryLog.ToList();
        }

        public IEnumerable<ISessionAlertConfig> GetAllAlertConfigsForSession(string sessionID)
        {
            // Only direct host bindings of the session are listed; mask bindings are not included.
            var bindings = this.ReadConfigsLocked(c => c.SessionHostAlertBindings.Where(x => x.SessionID == sessionID).ToList());
            
            return bindings.Select(x => new SessionAlertConfig()
            {
                AlertID = x.AlertID,
                HostID = x.HostID
            }).ToList();
        }

        public Task<IEnumerable<AlertConditionType>> GetRegisteredConditionsAsync()
        {
            // Completes at once, since the factory list is already in memory.
            return Task.FromResult(this.AlertConditions.Values.AsEnumerable());
        }
    }
}
