/*
 * Keeps a set of StoreToken rows, one for each collector and host, in step with an ISummary
 * collector manager. It also pushes row changes and fresh stats out to listeners. Manager events
 * arrive at private handlers, which edit rows and call DeleteConnection. That raises CloseOutline.
 * Once FreeFunction has run, CloseOutline also queues the change for a caller-supplied dispatcher,
 * which ShowMenu drains. For stats, several triggers put keys in _valuesChangedQueue and set
 * _updateTaskWaker. The loop that RebuildBuilder starts, CleanRegistry, then calls SearchPage,
 * which pulls stats, updates rows, recomputes CollectorsMaximum and re-sorts. RebuildBuilder and
 * FreeFunction may each run once, and Dispose stops the loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Net;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using Seldevel;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;

using Utils;

namespace CoreLib
{
	/// <summary>
	/// iv, il, ColDefs, DefaultColDefs and ReduceControl(Exception) come from PageInfo.
	/// ReduceControl is the error handler every catch block here reports to.
	/// </summary>
	public class ViewManager : PageInfo
	{
		/// <summary>
		/// Receives one summary-item change. CloseOutline subscribers get this for each row change.
		/// </summary>
		public delegate void ClientManager ( DatabaseOptions itemChange );
		/// <summary>
		/// Handler that the dispatcher runs for each queued change, set by FreeFunction.
		/// </summary>
		public delegate void AssistantAttribute (DatabaseOptions summaryItemChange );
		/// <summary>
		/// Takes an action and schedules it on the caller's dispatcher. ShowMenu and the CloseNode
		/// notices run this way.
		/// </summary>
		public delegate void PackageSerializer ( Action scheduleActionInRenderQueue );

		/// <summary>
		/// Cancelled only in Dispose. This ends the CleanRegistry loop and makes SearchPage stop
		/// partway through its rows.
		/// </summary>
		CancellationTokenSource  _cancelUpdateRequests = new CancellationTokenSource();
		NodeToken onSortChanged;
		/// <summary>
		/// Pending stat refreshes. A row's UniqueID maps to that row, and _updateTaskId maps to
		/// null, which means refresh every row. TryAdd keeps one entry per key, so repeated
		/// triggers fold into one update.
		/// </summary>
		ConcurrentDictionary<string, StoreToken> _valuesChangedQueue = new ConcurrentDictionary<string, StoreToken>();
		/// <summary>
		/// A fresh GUID string for each instance, used only as the refresh-all key in
		/// _valuesChangedQueue.
		/// </summary>
		string _updateTaskId = Guid.NewGuid().ToString();
		/// <summary>
		/// Auto-reset, so one Set frees one WaitOne in CleanRegistry. Several Sets before that wait
		/// count as a single wake.
		/// </summary>
		AutoResetEvent _updateTaskWaker = new AutoResetEvent(false);

		string _title;
		TimeSpan _timeLag;
		/// <summary>
		/// Largest ly.Maximum across rows. SearchPage recomputes it and hands it to each row
		/// through BuildMemory.
		/// </summary>
		public float CollectorsMaximum;
		ClientManager onSummaryItemChange;
		PluginList hostNameOverride;
		TargetHostChangedEventHandler hostIPOverride;
		Action<IConfigurationChangedArgs> onCollectorConfigurationChange;
		ISummary _collectorManager;
		PackageSerializer assistantQueue;
		AssistantAttribute onTgvmSummaryItemChange;
		/// <summary>
		/// Created only by FreeFunction. Before that call, CloseOutline raises reach no dispatcher.
		/// </summary>
		ConcurrentQueue<DatabaseOptions> summaryItemChangeQueue;
		Action dispatchOneDispatcherJob;
		/// <summary>
		/// Works as a 0/1 flag through Interlocked.CompareExchange, so at most one ShowMenu drain
		/// is scheduled at a time.
		/// </summary>
		int numberOfThreadsDispatchingSummaryItemChanges;
		/// <summary>
		/// Set by RebuildBuilder so the update loop starts once for each instance.
		/// </summary>
		bool _updateTaskStarted;
		/// <summary>
		/// Rows keyed by collector and host. The code uses DisconnectCondition for the first match
		/// or null, ReduceControl for a list of all matches, ProcessResource for an any-match bool,
		/// and RegisterCommand for the full list.
		/// </summary>
		QueueSetSelectionType<StoreToken> _collectors = new QueueSetSelectionType<StoreToken>();

		public ViewManager(
			IPingServer reasonEnabled,
			ISummary previousAddress,
			DisplaySettings dataMap,
			GeneralSettings categoryEnabled,
			ConnectionEditor lockCache,
			LicenseStatusMode queryCollection,
			bool currentGenerator = false
		) : base(reasonEnabled, dataMap, categoryEnabled)
		{
			// iv is the ping server that creates traces and looks up collectors by ID.
			iv = reasonEnabled;
			_collectorManager = previousAddress;
			EffectiveMode = queryCollection;
			_title = _collectorManager.ConfigurationID;
			// ColDefs is built from lockCache.QuoteForm(), while DefaultColDefs keeps the passed
			// editor itself.
			ColDefs = lockCache.QuoteForm();
			DefaultColDefs = lockCache;
			if (currentGenerator)
			{
				// Fire-and-forget load of the manager's existing hosts. ListRegistry is async
				// void, so the constructor returns before the load ends.
				ListRegistry();
			}

			TgvmCollection = new ReferenceEventArgs(reasonEnabled, this, true, EffectiveMode);
			// TgvmCollection asks for a host's hop number through ClosePciture.
			TgvmCollection.mh = ClosePciture;
			// TgvmCollection errors go to the same handler the catch blocks use.
			TgvmCollection.InsertToolbar += ReduceControl;
			TgvmCollection.QuoteForm += TestXmlFile;

			// Each manager event here is removed again in Dispose.
			_collectorManager.TraceHopEvent += SplitEditor;
			_collectorManager.HostNameResolved += PublishImage;
			_collectorManager.TargetHostChanged += CloseNode;
			_collectorManager.SummaryChanged += QuoteVector;
			_collectorManager.SummaryRenamed += DetachActivator;
			_collectorManager.CollectorConfigurationChanged += LoadEmulator;
			_collectorManager.CollectorStatusChanged += DetachTreeNode;

			// These three il events ask for a full refresh, each under its own condition.
			il.CloneStream += ProcessAspect;
			il.QuoteForm += JoinOutline;
			il.SaveFunction += ResolveWindow;
		}

		/// <summary>
		/// Delay CleanRegistry sleeps before each wait, unless il.InstantTraceGraphHostUpdates is
		/// set. A zero or negative value skips the sleep.
		/// </summary>
		TimeSpan statUpdateDebounceWait = TimeSpan.FromMilliseconds(50);
		public TimeSpan StatUpdateDebounceWait
		{
			get
			{
				return statUpdateDebounceWait;
			}

			set
			{
				statUpdateDebounceWait = value;
			}
		}

		/// <summary>
		/// Raised by DeleteMemory after a sort is applied. The accessors read the current delegate,
		/// build the combined one, and store it only if the field is still unchanged, else they
		/// retry. Concurrent add and remove calls therefore never drop a handler.
		/// </summary>
		public event NodeToken SearchProcess
		{
			add
			{
				NodeToken prevHandler;
				NodeToken newHander;

				do
				{
					prevHandler = onSortChanged;
					newHander = (NodeToken) Delegate.Combine(prevHandler, value);
				}
				while (Interlocked.CompareExchange(ref onSortChanged, newHander, prevHandler) != prevHandler);
			}

			remove
			{
				NodeToken prevHandler;
				NodeToken newHander;

				do
				{
					prevHandler = onSortChanged;
					newHander = (NodeToken) Delegate.Remove(prevHandler, value);
				}
				while (Interlocked.CompareExchange(ref onSortChanged, newHander, prevHandler) != prevHandler);
			}
		}

		/// <summary>
		/// Read-only wrapper over the list from _collectors.RegisterCommand().
		/// </summary>
		public ReadOnlyCollection<StoreToken> SelectEmulator()
		{
			return _collectors.RegisterCommand().AsReadOnly();
		}

		public bool JoinCondition(out int reasonEnabled)
		{
			return _collectors.InsertToolbar(x => x.Count, out reasonEnabled);
		}

		/// <summary>
		/// True once any non-null row exists.
		/// </summary>
		public bool HasItems
		{
			get
			{
				return _collectors.DisconnectCondition(x => x != null) != null;
			}
		}

		/// <summary>
		/// The ?. guards only a null row, so each row is expected to have a non-null ly.
		/// </summary>
		public bool HasSentinelRows
		{
			get
			{
				return _collectors.ProcessResource(x => !string.IsNullOrEmpty(x?.ly.SentinelName));
			}
		}

		public bool DetachForm()
		{
			return _collectorManager.AnyRequireEntireDataAggregation();
		}

		public override string IncreaseConnection()
		{
			return _title;
		}

		/// <summary>
		/// The title is stored before the manager call, so IncreaseConnection returns the new title
		/// even if SetConfigIDAsync fails. Cancellation is ignored and other errors go to
		/// ReduceControl. Being async void, callers cannot await it.
		/// </summary>
		public async override void QuoteForm(string reasonEnabled)
		{
			try
			{
				this._title = reasonEnabled;
				await _collectorManager.SetConfigIDAsync(reasonEnabled).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				ReduceControl(ex);
			}
		}

		public override TimeSpan ShowIcon()
		{
			return _timeLag;
		}

		public override void InsertToolbar(TimeSpan reasonEnabled)
		{
			_timeLag = reasonEnabled;
		}

		/// <summary>
		/// Raised with one DatabaseOptions per changed row, using the same lock-free accessors as
		/// SearchProcess. FreeFunction subscribes OnSummaryItemChange here.
		/// </summary>
		public event ClientManager CloseOutline
		{
			add
			{
				ClientManager prevHandler;
				ClientManager newHander;
				do
				{
					prevHandler = onSummaryItemChange;
					newHander = (ClientManager) Delegate.Combine(prevHandler, value);
				}
				while (Interlocked.CompareExchange(ref onSummaryItemChange, newHander, prevHandler) != prevHandler);
			}

			remove
			{
				ClientManager prevHandler;
				ClientManager newHander;

				do
				{
					prevHandler = onSummaryItemChange;
					newHander = (ClientManager) Delegate.Remove(prevHandler, value);
				}
				while (Interlocked.CompareExchange(ref onSummaryItemChange, newHander, prevHandler) != prevHandler);
			}
		}

		/// <summary>
		/// Raised by DetachActivator with both strings from the manager's SummaryRenamed passed
		/// through unchanged.
		/// </summary>
		public event PluginList ResolveSolution
		{
			add
			{
				PluginList prevHandler;
				PluginList newHander;
				do
				{
					prevHandler = hostNameOverride;
					newHander = (PluginList) Delegate.Combine(prevHandler, value);
				}
				while (Interlocked.CompareExchange(ref hostNameOverride, newHander, prevHandler) != prevHandler);
			}

			remove
			{
				PluginList prevHandler;
				PluginList newHander;
				do
				{
					prevHandler = hostNameOverride;
					newHander = (PluginList) Delegate.Remove(prevHandler, value);
				}
				while (Interlocked.CompareExchange(ref hostNameOverride, newHander, prevHandler) != prevHandler);
			}
		}

		/// <summary>
		/// Raised by CloseNode after it updates any matching row's IP address.
		/// </summary>
		public event TargetHostChangedEventHandler DetachConfig
		{
			add
			{
				TargetHostChangedEventHandler prevHandler;
				TargetHostChangedEventHandler newHander;
				do
				{
					prevHandler = hostIPOverride;
					newHander = (TargetHostChangedEventHandler) Delegate.Combine(prevHandler, value);
				}
				while (Interlocked.CompareExchange(ref hostIPOverride, newHander, prevHandler) != prevHandler);
			}

			remove
			{
				TargetHostChangedEventHandler prevHandler;
				TargetHostChangedEventHandler newHander;
				do
				{
					prevHandler = hostIPOverride;
					newHander = (TargetHostChangedEventHandler) Delegate.Remove(prevHandler, value);
				}
				while (Interlocked.CompareExchange(ref hostIPOverride, newHander, prevHandler) != prevHandler);
			}
		}

		/// <summary>
		/// Raised by LoadEmulator after it syncs the rows' config names.
		/// </summary>
		public event Action<IConfigurationChangedArgs> DisposeWindow
		{
			add
			{
				Action<IConfigurationChangedArgs> prevHandler;
				Action<IConfigurationChangedArgs> newHander;
				do
				{
					prevHandler = onCollectorConfigurationChange;
					newHander = (Action<IConfigurationChangedArgs>) Delegate.Combine(prevHandler, value);
				}
				while (Interlocked.CompareExchange(ref onCollectorConfigurationChange, newHander, prevHandler) != prevHandler);
			}

			remove
			{
				Action<IConfigurationChangedArgs> prevHandler;
				Action<IConfigurationChangedArgs> newHander;
				do
				{
					prevHandler = onCollectorConfigurationChange;
					newHander = (Action<IConfigurationChangedArgs>) Delegate.Remove(prevHandler, value);
				}
				while (Interlocked.CompareExchange(ref onCollectorConfigurationChange, newHander, prevHandler) != prevHandler);
			}
		}

		public override ReferenceEventArgs TgvmCollection { get; protected set; }

		public LicenseStatusMode EffectiveMode { get; private set; }

		/// <summary>
		/// Set only by DeleteMemory and re-applied by ListReference after each stats pass.
		/// </summary>
		public DiskLoader CurrentSort { get; private set; }
		public bool CurrentSortAscending { get; private set; }

		public bool IsAllTargets
		{
			get
			{
				return _collectorManager.IsAllTargets;
			}
		}

		/// <summary>
		/// With no manager, get returns "" and set does nothing.
		/// </summary>
		public string Name
		{
			get
			{
				if (_collectorManager != null)
				{
					return _collectorManager.Name;
				}
				return "";
			}
			set
			{
				if (_collectorManager != null)
				{
					_collectorManager.Name = value;
				}
			}
		}

		public string UniqueID
		{
			get
			{
				return _collectorManager.UniqueID;
			}
		}

		/// <summary>
		/// Copies the new IP into the matching row and posts a HostIPChanged item straight to the
		/// dispatcher handler, bypassing summaryItemChangeQueue. Nothing is posted before
		/// FreeFunction has run. DetachConfig subscribers are told even when no row matches.
		/// </summary>
		private void CloseNode(ITargetHostChangedArgs reasonEnabled)
		{
			var changeItem = new DatabaseOptions()
			{
				Change = SummaryChangeType.HostIPChanged
			};
			var collector = _collectors.DisconnectCondition(x =>
				x.CollectorID == reasonEnabled.CollectorID &&
				x.lz.HostID == reasonEnabled.HostID);
			if (collector != null)
			{
				collector.lz.IPAddress = reasonEnabled.IPAddress;
				changeItem.TargetItem = collector;
				assistantQueue?.Invoke(()=> onTgvmSummaryItemChange(changeItem));
			}
			hostIPOverride?.Invoke(reasonEnabled);
		}

		/// <summary>
		/// A second call throws. The loop runs on a long-running task that is not kept, and Dispose
		/// stops it through _cancelUpdateRequests.
		/// </summary>
		public void RebuildBuilder()
		{
			if (_updateTaskStarted)
			{
				throw new Exception(EditorOptions.RegisterCommand(2790));
			}
			_updateTaskStarted = true;

			var updateTask = Task.Factory.StartNew(
					CleanRegistry, TaskCreationOptions.LongRunning
				);
		}

		/// <summary>
		/// Links this instance to a dispatcher once. A second call throws because assistantQueue is
		/// already set. From then on, every CloseOutline raise is queued and drained on the
		/// dispatcher.
		/// </summary>
		public void FreeFunction(
			PackageSerializer dispatcher,
			AssistantAttribute dispatcherChangeEventHandler,
			Action summaryItemChangesDispatched
		)
		{
			if (assistantQueue != null)
			{
				throw new Exception(EditorOptions.RegisterCommand(2853));
			}
			assistantQueue = dispatcher;
			onTgvmSummaryItemChange = dispatcherChangeEventHandler;
			dispatchOneDispatcherJob = summaryItemChangesDispatched;
			summaryItemChangeQueue = new ConcurrentQueue<DatabaseOptions>();
			CloseOutline += OnSummaryItemChange;
		}

		/// <summary>
		/// A null argument queues nothing and only re-checks whether a drain is needed, which
		/// ShowMenu relies on. Only the caller that moves the flag from 0 to 1 schedules ShowMenu.
		/// Other callers just enqueue, and the running drain picks their items up.
		/// </summary>
		private void OnSummaryItemChange(DatabaseOptions reasonEnabled)
		{
			if (reasonEnabled != null)
			{
				summaryItemChangeQueue.Enqueue(reasonEnabled);
			}
			if (assistantQueue != null)
			{
				if (Interlocked.CompareExchange(ref numberOfThreadsDispatchingSummaryItemChanges, 1, 0) == 0)
				{
					assistantQueue?.Invoke(ShowMenu);
				}
			}
		}

		private async void ListRegistry()
		{
			try
			{
				await AttachView().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				ReduceControl(ex);
			}
		}

		/// <summary>
		/// Returns 0 when no row matches or the row has no config. ConnectActivator still throws on
		/// an empty collector ID or host ID 0.
		/// </summary>
		private int ClosePciture(IHost reasonEnabled, string previousAddress)
		{
			var collector = ConnectActivator(previousAddress, reasonEnabled.HostID);
			return collector?.ly?.Hop ?? 0;
		}

		/// <summary>
		/// With no time graphs, the categoryEnabled layout switches to dataMap, and Default turns
		/// on live scrolling.
		/// </summary>
		private void TestXmlFile(StoreTable reasonEnabled)
		{
			if (!TgvmCollection.HasTimeGraphs)
			{
				if (il.InteractionMode == StreamSettings.NetworkLayout.categoryEnabled)
				{
					il.InteractionMode = StreamSettings.NetworkLayout.dataMap;
				}
				else if (il.InteractionMode == StreamSettings.NetworkLayout.Default)
				{
					il.IsLiveScrolling = true;
				}
			}
		}

		/// <summary>
		/// Adds rows one host at a time, awaiting each. It does not call AddHost, so the manager's
		/// host list is not touched.
		/// </summary>
		public async Task AttachView()
		{
			foreach (var summaryItem in _collectorManager.Hosts)
			{
				await AddToolbox(summaryItem.CollectorID, summaryItem.HostID).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Only rows of that collector whose config name differs are changed, and each raises
		/// HostUpdated. DisposeWindow subscribers are always told.
		/// </summary>
		private void LoadEmulator(IConfigurationChangedArgs reasonEnabled)
		{
			var sites = _collectors.ReduceControl(x => x.CollectorID == reasonEnabled.CollectorID && x.ly.ConfigName != reasonEnabled.ConfigurationName);
			foreach (var site in sites)
			{
				site.ly.ConfigName = reasonEnabled.ConfigurationName;
				DeleteConnection(site);
			}
			onCollectorConfigurationChange?.Invoke(reasonEnabled);
		}
		/// <summary>
		/// Same pattern as LoadEmulator for status, but with no outward event beyond the per-row
		/// HostUpdated.
		/// </summary>
		private void DetachTreeNode(ICollectorStatusEventArgs reasonEnabled)
		{
			var sites = _collectors.ReduceControl(x => x.CollectorID == reasonEnabled.CollectorID && x.ly.CollectorStatus != reasonEnabled.NewStatus);
			foreach (var site in sites)
			{
				site.ly.CollectorStatus = reasonEnabled.NewStatus;
				DeleteConnection(site);
			}
		}

		private void DetachActivator(string reasonEnabled, string previousAddress)
		{
			hostNameOverride?.Invoke(reasonEnabled, previousAddress);
		}

		/// <summary>
		/// A null stat makes UnregisterActivator refresh only the row's config from its host data,
		/// with hop value 0.
		/// </summary>
		private void PublishImage(IHostNameResolutionArgs reasonEnabled)
		{
			var collector = ConnectActivator(reasonEnabled.CollectorID, reasonEnabled.HostID);
			if (collector != null)
			{
				UnregisterActivator(collector, null);
			}
		}

		/// <summary>
		/// Builds the list of affected rows by change type. HostAdded adds a row. HostRemoved drops
		/// matching rows. A positive HostID targets that one row, and otherwise all rows of the
		/// collector are used. Each listed row is then raised on CloseOutline with the original
		/// change type.
		/// </summary>
		private async void QuoteVector(ISummaryChangedEventArgs reasonEnabled)
		{
			try
			{
				var changeType = reasonEnabled.ChangeType;
				var list = new List<StoreToken>();
				if (changeType == SummaryChangeType.HostAdded)
				{
					StoreToken collector = await AddToolbox(reasonEnabled.CollectorID, reasonEnabled.HostID).ConfigureAwait(false);
					list.Add(collector);
				}
				else if (changeType == SummaryChangeType.HostRemoved)
				{
					_collectors.RegisterCommand().ForEach(x =>
					{
						if (x.lz.HostID == reasonEnabled.HostID && x.CollectorID == reasonEnabled.CollectorID)
						{
							ShowToolbox(x, false);
							list.Add(x);
						}
					});
				}
				else if (reasonEnabled.HostID > 0)
				{
					StoreToken editor = _collectors.DisconnectCondition(
						x => x.lz.HostID == reasonEnabled.HostID && x.CollectorID == reasonEnabled.CollectorID);
					if (editor != null)
					{
						list.Add(editor);
					}
				}
				else if (!string.IsNullOrEmpty(reasonEnabled.CollectorID))
				{
					list = _collectors.ReduceControl(x => x.CollectorID == reasonEnabled.CollectorID);
				}

				if (onSummaryItemChange != null)
				{
					foreach (StoreToken collector in list)
					{
						onSummaryItemChange?.Invoke(new DatabaseOptions
						{
							TargetItem = collector,
							Change = changeType
						});
					}
				}
			}
			catch (Exception ex)
			{
				ReduceControl(ex);
			}
		}

		/// <summary>
		/// Cancellation is swallowed, and any other exception reaches the caller.
		/// </summary>
		public void DisableFunction(string reasonEnabled)
		{
			try
			{
				_collectorManager.RemoveAllHostsFromSession(reasonEnabled);
			}
			catch (OperationCanceledException)
			{
			}
		}

		/// <summary>
		/// A null row is ignored. Only the manager is asked to remove the host here.
		/// </summary>
		public void ReplaceAssistant(StoreToken reasonEnabled)
		{
			if (reasonEnabled != null)
			{
				_collectorManager.RemoveHost(reasonEnabled.CollectorID, reasonEnabled.lz.HostID);
			}
		}

		/// <summary>
		/// When previousAddress is true, the collector is closed first. The row then goes to
		/// _collectors.SaveFunction, the call both the host-removed and the closed-collector paths
		/// use.
		/// </summary>
		private void ShowToolbox(StoreToken reasonEnabled, bool previousAddress)
		{
			if (previousAddress)
			{
				CollectorStatus collectorStatus = reasonEnabled.Collector.Close(false);
			}
			_collectors.SaveFunction(reasonEnabled);
		}

		/// <summary>
		/// Requests a full refresh in the previousAddress and categoryEnabled layouts, and in
		/// Default or dataMap only when not live scrolling. TryAdd returns false if a request is
		/// already pending, but Set still wakes the loop.
		/// </summary>
		private void ProcessAspect()
		{
			if (il.InteractionMode == StreamSettings.NetworkLayout.previousAddress || 
				il.InteractionMode == StreamSettings.NetworkLayout.categoryEnabled ||
				((il.InteractionMode == StreamSettings.NetworkLayout.Default ||
				  il.InteractionMode == StreamSettings.NetworkLayout.dataMap) && !il.IsLiveScrolling)
				)
			{
				bool didntAdd = _valuesChangedQueue.TryAdd(_updateTaskId, null);
				bool wasWaiting = _updateTaskWaker.Set();
			}
		}

		private void JoinOutline()
		{
			bool didntAdd = _valuesChangedQueue.TryAdd(_updateTaskId, null);
			bool wasWaiting = _updateTaskWaker.Set();
		}

		private void ResolveWindow()
		{
			if (il.IsLiveScrolling)
			{
				bool didntAdd = _valuesChangedQueue.TryAdd(_updateTaskId, null);
				bool wasWaiting = _updateTaskWaker.Set();
			}
		}

		/// <summary>
		/// Host ID 0 is skipped because ConnectActivator throws on it. MostRecentTrace only moves
		/// forward. In instant mode, only this row is queued, keyed by its UniqueID.
		/// </summary>
		private void SplitEditor(ITraceEventArgs reasonEnabled)
		{
			if (reasonEnabled.HostID != 0)
			{
				var collector = ConnectActivator(reasonEnabled.CollectorID, reasonEnabled.HostID);
				if (collector != null)
				{
					if (il.MostRecentTrace < reasonEnabled.TraceDate)
					{
						il.MostRecentTrace = reasonEnabled.TraceDate;
					}
					if (il.InstantTraceGraphHostUpdates)
					{
						bool didntAdd = _valuesChangedQueue.TryAdd(collector.UniqueID, collector);
						bool wasWaiting = _updateTaskWaker.Set();
					}
					TgvmCollection.AttachView(reasonEnabled, true);
				} 
			}
		}

		/// <summary>
		/// Returns null when no trace ID comes back. Otherwise it fetches the new collector and
		/// registers its target host as a row and in the manager.
		/// </summary>
		public async Task<ICollector> TestStub(string reasonEnabled, string previousAddress, TimeSpan dataMap, long categoryEnabled)
		{

			var id = await iv.CreateNewTraceOnSentinel(
				reasonEnabled, previousAddress, dataMap, categoryEnabled, false).ConfigureAwait(false);

			if (id != null)
			{
				ICollector collector = await iv.GetCollectorByIDAsync(id).ConfigureAwait(false);
				await RegisterRegistry(collector.CollectorID, collector.TargetHost.HostID).ConfigureAwait(false);
				return collector;
			}

			return null;
		}

		public async Task<ICollector> PublishReference(
			string targetName, string previousAddress, IPAddress dataMap, string usageReporter, TimeSpan
			lockCache, bool interval = true
		)
		{
			var id = await iv.CreateNewTraceAsync(
				targetName, dataMap, previousAddress, usageReporter, lockCache, null, interval
				).ConfigureAwait(false);
			var collector = await iv.GetCollectorByIDAsync(id).ConfigureAwait(false);
			await RegisterRegistry(collector.CollectorID, collector.TargetHost.HostID).ConfigureAwait(false);
			return collector;
		}

		/// <summary>
		/// The manager gets AddHost only when a row was made, so an unknown collector leaves the
		/// manager as it was.
		/// </summary>
		public async Task<StoreToken> RegisterRegistry(string reasonEnabled, int previousAddress)
		{
			var collector = await AddToolbox(reasonEnabled, previousAddress).ConfigureAwait(false);
			if (collector != null)
			{
				_collectorManager.AddHost(reasonEnabled, previousAddress);
			}
			return collector;
		}

		/// <summary>
		/// Null when iv has no collector with that ID.
		/// </summary>
		private async Task<StoreToken> AddToolbox(string reasonEnabled, int service)
		{
			var collector = await iv.GetCollectorByIDAsync(reasonEnabled).ConfigureAwait(false);

			StoreToken newCollector = null;

			if (collector != null)
			{
				Seldevel.Model.IHost host = collector.GetHost(service);
				newCollector = AddToolbox(collector, host);
			}

			return newCollector;
		}

		/// <summary>
		/// A null host falls back to the collector's target host and marks hostAdded. A given host
		/// sets hostAdded only if it is that target host. Throws on an empty collector ID or host
		/// ID 0.
		/// </summary>
		private StoreToken AddToolbox(ICollector reasonEnabled, IHost service)
		{
			StoreToken newCollector = null;

			if (reasonEnabled != null)
			{
				bool hostAdded = false;
				if (service == null)
				{
					service = reasonEnabled.TargetHost;
					hostAdded = true;
				}
				else
				{
					hostAdded = reasonEnabled.TargetHost == service;
				}

				if (service != null)
				{
					if (string.IsNullOrEmpty(reasonEnabled.CollectorID))
					{
						throw new Exception(EditorOptions.RegisterCommand(2928));
					}

					if (service.HostID == 0)
					{
						throw new Exception(EditorOptions.RegisterCommand(3023));
					}

					var config = reasonEnabled.GetConfigurationName();
					var status = reasonEnabled.GetStatus();
					var sentinel = reasonEnabled.GetSentinelName();

					// QuoteForm gets a session-and-host match and a factory for a new row, and the
					// first result is used.
					newCollector = _collectors.QuoteForm(
							a => a.SessionID == reasonEnabled.SessionID &&
								a.lz.HostID == service.HostID,
							() => new List<StoreToken>
							{
								new StoreToken(service, reasonEnabled, hostAdded, config, status, sentinel)
							}
						).FirstOrDefault();

					// DateTime.MaxValue counts as unset and is always replaced. Otherwise it only
					// moves later. For example, with 10:00 stored and data ending at 10:05 it
					// becomes 10:05, while an end of 09:00 leaves it alone.
					if (il.MostRecentTrace < reasonEnabled.GetDataTemporals().End ||
						il.MostRecentTrace == DateTime.MaxValue)
					{
						il.MostRecentTrace = reasonEnabled.GetDataTemporals().End;
					}
				}
			}

			return newCollector;
		}

		/// <summary>
		/// The returned status is not used, and the same goes for SortProcess.
		/// </summary>
		public void NavigateConfig(StoreToken reasonEnabled)
		{
			CollectorStatus newStatus = reasonEnabled.Collector.Start();
		}

		public void SortProcess(StoreToken reasonEnabled)
		{
			CollectorStatus newStatus = reasonEnabled.Collector.Pause();
		}

		/// <summary>
		/// Closes the collector, then tells TgvmCollection about the row's host.
		/// </summary>
		public void ResolveCommand(StoreToken reasonEnabled)
		{
			reasonEnabled.Collector.Close(false);
			TgvmCollection.ListRegistry(reasonEnabled.lz);
		}

		public bool OrderAssembly(string reasonEnabled)
		{
			return _collectors.ProcessResource(x => x.CollectorID == reasonEnabled);
		}

		/// <summary>
		/// Throws when no row matches, as well as on the empty-ID and zero-host checks inside
		/// ConnectActivator.
		/// </summary>
		public ProcessTrace OrderView(int reasonEnabled, string previousAddress)
		{
			var collector = ConnectActivator(previousAddress, reasonEnabled);
			if (collector != null)
			{
				return OrderView(collector);
			}
			throw new Exception(EditorOptions.RegisterCommand(3108));
		}

		/// <summary>
		/// A missing row is a silent no-op here and in DeleteContext.
		/// </summary>
		public void ReduceAssembly(ICollector reasonEnabled, IHost previousAddress)
		{
			var collector = ConnectActivator(reasonEnabled.CollectorID, previousAddress.HostID);
			collector?.Collector.ReResolveDnsName(previousAddress.HostID);
		}

		public void DeleteContext(ICollector reasonEnabled, IHost previousAddress, string dataMap)
		{
			var collector = ConnectActivator(reasonEnabled.CollectorID, previousAddress.HostID);
			collector?.Collector.RenameHost(previousAddress.HostID, dataMap);
		}

		public ProcessTrace OrderView(StoreToken reasonEnabled)
		{
			return OrderView(reasonEnabled.Collector, reasonEnabled.lz);
		}

		/// <summary>
		/// The view's time bounds come from the collector's data range: Start becomes
		/// OldestPossibleTime and End becomes MostRecentTime.
		/// </summary>
		public ProcessTrace OrderView(ICollector reasonEnabled, IHost previousAddress)
		{
			ProcessTrace newView = TgvmCollection.CloseNode(previousAddress, reasonEnabled.CollectorID);
			var times = newView.Collector.GetDataTemporals();
			newView.MostRecentTime = times.End;
			newView.OldestPossibleTime = times.Start;
			return newView;
		}

		/// <summary>
		/// Validates before the lookup. An InvalidOperationException from the lookup is wrapped
		/// with the collector ID and host ID in its message.
		/// </summary>
		public StoreToken ConnectActivator(string reasonEnabled, int previousAddress)
		{
			if (string.IsNullOrEmpty(reasonEnabled))
			{
				throw new Exception(EditorOptions.RegisterCommand(3139));
			}

			if (previousAddress == 0)
			{
				throw new Exception(EditorOptions.RegisterCommand(3256));
			}

			try
			{
				var collector = _collectors.DisconnectCondition(
					x => x.CollectorID == reasonEnabled &&
							x.lz.HostID == previousAddress);
				return collector;
			}
			catch (InvalidOperationException ex)
			{
				throw new Exception(
					string.Format(EditorOptions.RegisterCommand(3351), reasonEnabled, previousAddress),
					ex
				);
			}
		}

		/// <summary>
		/// Cancel comes before Set, so CleanRegistry wakes, sees the cancellation and returns
		/// instead of running another pass.
		/// </summary>
		public override void Dispose()
		{
			_cancelUpdateRequests.Cancel();
			_updateTaskWaker.Set();

			_collectorManager.TraceHopEvent -= SplitEditor;
			_collectorManager.HostNameResolved -= PublishImage;
			_collectorManager.SummaryChanged -= QuoteVector;
			_collectorManager.TargetHostChanged -= CloseNode;
			_collectorManager.SummaryRenamed -= DetachActivator;
			_collectorManager.CollectorConfigurationChanged -= LoadEmulator;
			_collectorManager.CollectorStatusChanged -= DetachTreeNode;

			// The queue is non-null only after FreeFunction, the only place OnSummaryItemChange is
			// subscribed.
			if (summaryItemChangeQueue != null)
			{
				CloseOutline -= OnSummaryItemChange;
			}

			if (_collectorManager is IDisposable)
			{
				_collectorManager.Dispose();
			}
			
			base.Dispose();
		}

		/// <summary>
		/// Only in all-targets mode. It drops rows whose collectors are closed, then adds a
		/// target-host row for each running collector ID that has no row yet.
		/// </summary>
		public void SplitCondition()
		{
			if (IsAllTargets)
			{
				_collectors.ReduceControl(x => x.ly.CollectorStatus == CollectorStatus.Closed).ForEach(ReduceIcon);
				var runningCollectorsIDs = iv.GetRunningCollectorsIDs();
				for (int i = 0; i < runningCollectorsIDs.Length; ++i)
				{
					var collectorID = runningCollectorsIDs[i];
					var existingCollector = _collectors.DisconnectCondition(x => x.Collector.CollectorID == collectorID);
					if (existingCollector == null)
					{
						var collector = iv.GetCollectorByID(collectorID);
						if (collector != null)
						{
							AddToolbox(collector, collector.TargetHost);
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs a full refresh at once on the caller's thread, without waking the loop.
		/// </summary>
		public void DisconnectQueue()
		{
			_valuesChangedQueue.TryAdd(_updateTaskId, null);
			SearchPage();
		}

		/// <summary>
		/// Same full-refresh request as DisconnectQueue, but left to the background loop.
		/// </summary>
		public void NavigateTreeNode()
		{
			bool didntAdd = _valuesChangedQueue.TryAdd(_updateTaskId, null);
			bool wasWaiting = _updateTaskWaker.Set();
		}

		/// <summary>
		/// The refresh-all key wins: when found, every row is taken and the queue cleared.
		/// Otherwise each keyed row is removed and collected. For example, {A→rowA, B→rowB} updates
		/// two rows, but adding the refresh-all key updates them all.
		/// </summary>
		public void SearchPage()
		{
			var collectorsToUpdate = new List<StoreToken>();
			foreach (var kvp in _valuesChangedQueue)
			{
				if (_valuesChangedQueue.TryRemove(_updateTaskId, out StoreToken val))
				{
					collectorsToUpdate = _collectors.RegisterCommand();
					_valuesChangedQueue.Clear();
					break; // update all
				}

				if (_valuesChangedQueue.TryRemove(kvp.Key, out val))
				{
					collectorsToUpdate.Add(val);
				}
			}

			foreach (var collector in collectorsToUpdate)
			{
				DateTime timeRangeStart = il.FocusLeftTime;
				DateTime timeRangeEnd = il.FocusRightTime;

				// The previousAddress layout uses the whole history up to FocusRightTime.
				if (il.InteractionMode == StreamSettings.NetworkLayout.previousAddress)
				{
					timeRangeStart = DateTime.MinValue;
				}

				// The stats are requested with a cloned StatDefs, and the shared ColDefs.StatDefs
				// is put back before they are applied.
				IRouteHostStats stats = collector.Collector.GetTraceStatsByHostIDs(
						new int[] { collector.lz.HostID },
						timeRangeStart, timeRangeEnd,
						ColDefs.StatDefs.CloneStream()
					);

				// A closed collector with no stats is skipped before the cancellation check.
				if (stats == null && collector.Collector.GetStatus() == CollectorStatus.Closed)
				{
					continue;
				}

				if (_cancelUpdateRequests.IsCancellationRequested)
				{
					return;
				}

				if (stats != null)
				{
					// Only a result holding exactly one stat is applied to the row.
					if (stats.Stats?.Length == 1)
					{
						stats.SetStatDefs(ColDefs.StatDefs);
						UnregisterActivator(collector, stats.Stats[0]);
					}
				}
			}

			// After any update, CollectorsMaximum is recomputed. Rows whose BuildMemory returns
			// true for the new maximum raise HostUpdated, and then the current sort is applied
			// again.
			if (collectorsToUpdate.Any())
			{
				var max = _collectors.JoinCondition(x => x.ly.Maximum);
				if (max != CollectorsMaximum)
				{
					CollectorsMaximum = max;
				}
				_collectors.ReduceControl(BuildMemory).ForEach(ReplacePane);
				ListReference();
			} 
		}

		/// <summary>
		/// The update loop, run on its own task by RebuildBuilder.
		/// </summary>
		private void CleanRegistry()
		{
			DialogTreeSelectionType.RegisterCommand(EditorOptions.RegisterCommand(3466));

			// Never set, so WaitOne on it is a plain timed sleep for the debounce.
			ManualResetEvent trashWaiter = new ManualResetEvent(false);

			while (!_cancelUpdateRequests.IsCancellationRequested)
			{
				if (StatUpdateDebounceWait.Ticks > 0)
				{
					if (!il.InstantTraceGraphHostUpdates)
					{
						var trashBool = trashWaiter.WaitOne(StatUpdateDebounceWait);
					}
				}

				// Blocks until a trigger or Dispose sets the event. Triggers during the sleep or
				// during SearchPage leave it set, so the next pass follows the delay at once.
				var didntTimeout = _updateTaskWaker.WaitOne();

				if (_cancelUpdateRequests.IsCancellationRequested)
				{
					return;
				}

				SearchPage();
			}
		}

		/// <summary>
		/// Raises CloseOutline with HostUpdated for one row. It is the common route for row-change
		/// notices.
		/// </summary>
		private void DeleteConnection(StoreToken editor)
		{
			var item = new DatabaseOptions
			{
				TargetItem = editor,
				Change = SummaryChangeType.HostUpdated
			};
			onSummaryItemChange?.Invoke(item);
		}

		/// <summary>
		/// The hop value is the stat's first HostHopNumber, or 0 with no stat. Config is refreshed
		/// from the row's host, and the stat is applied with Hop stored. HostUpdated is raised only
		/// if either part reports a change.
		/// </summary>
		public void UnregisterActivator(StoreToken reasonEnabled, IRouteHostStat previousAddress)
		{
			bool logicUpdated = false;
			bool configUpdated = false;

			var config = reasonEnabled.ly;
			ushort value = previousAddress?.StatDefs?.HostHopNumber[previousAddress, 0] ?? 0;

			if (reasonEnabled.lz != null)
			{
				configUpdated = config.RegisterCommand((int)value, reasonEnabled.mb, reasonEnabled.lz);
			}

			if (previousAddress != null)
			{
				logicUpdated = config.InsertToolbar(previousAddress);
				config.Hop = value;
			}

			if (logicUpdated || configUpdated)
			{
				DeleteConnection(reasonEnabled);
			}
		}
		/// <summary>
		/// Nothing happens until DeleteMemory has set a sort.
		/// </summary>
		public void ListReference()
		{
			if (CurrentSort != null)
			{
				DeleteMemory(CurrentSort, CurrentSortAscending);
			}
		}

		/// <summary>
		/// Builds a comparer chain, kept in CurrentSortAscending's direction: the chosen comparer
		/// first, then up to three named column comparers from ColDefs, skipping any that are
		/// missing or equal to it, and PathStack last as the tiebreak. SearchProcess fires only
		/// when the collection reports the sort was taken.
		/// </summary>
		public void DeleteMemory(DiskLoader reasonEnabled, bool previousAddress)
		{
			if (ComponentList.RegisterCommand(reasonEnabled) != null)
			{
				CurrentSort = new PluginLayout();
			}
			else
			{
				CurrentSort = reasonEnabled;
			}
			CurrentSortAscending = previousAddress;
			if (CurrentSort != null)
			{
				string[] hops = new string[]
				{
					EditorOptions.RegisterCommand(1977),
					EditorOptions.RegisterCommand(3519),
					EditorOptions.RegisterCommand(3524),
				};

				var layout = new List<IComparer<OptionsEditor>>
				{
					reasonEnabled
				};

				foreach (string configName in hops)
				{
					var config = ColDefs.ShowIcon(configName);
					if (config != null && reasonEnabled != config)
					{
						layout.Add(config);
					}
				}

				layout.Add(new PathStack());
				bool didAdd = _collectors.SelectEmulator(new TemplateQueue(layout, previousAddress));
				if (didAdd)
				{
					onSortChanged?.Invoke(this);
				}
			}
		}
		/// <summary>
		/// Largest Maximum stat across rows in the focus window, skipping NaN. Each row's collector
		/// target host is queried, and the result is 0 when there are no rows or no stats.
		/// </summary>
		public float SearchNetwork()
		{
			float writer = 0;
			foreach (var collector in SelectEmulator())
			{
				var stats = collector.Collector.GetTraceStatsByHostIDs(
					new int[] { collector.Collector.TargetHost.HostID },
					il.FocusLeftTime, il.FocusRightTime,
					ColDefs.StatDefs.CloneStream()
				);

				if (stats != null)
				{
					stats.SetStatDefs(ColDefs.StatDefs);

					IRouteHostStat reader = stats.Stats[0];

					if (!float.IsNaN(reader.StatDefs.Maximum[reader, 0]))
					{
						writer = Math.Max(reader.StatDefs.Maximum[reader, 0], writer);
					}
				}
			}

			return writer;
		}

		/// <summary>
		/// Three label-and-value pairs: the name, the row count, and the focus range in local time.
		/// </summary>
		public List<List<string>> ReduceConnection()
		{
			var lineses = new List<List<string>>();
			lineses.Add(new List<string> { EditorOptions.RegisterCommand(3545), Name });
			lineses.Add(new List<string> { EditorOptions.RegisterCommand(3562), SelectEmulator().Count.ToString() });
			lineses.Add(new List<string> { EditorOptions.RegisterCommand(3589),
				il.FocusLeftTime.ToLocalTime().ToString(EditorOptions.RegisterCommand(1898)) +
				EditorOptions.RegisterCommand(1901) +
				il.FocusRightTime.ToLocalTime().ToString(EditorOptions.RegisterCommand(1898)) });
			return lineses;
		}

		/// <summary>
		/// One collector per row whose status is not Uninitialized, so a collector with several
		/// host rows appears more than once.
		/// </summary>
		public IEnumerable<ICollector> PrintNetwork()
		{
			return _collectors.ReduceControl(x => x.Collector.GetStatus() != CollectorStatus.Uninitialized).Select(a => a.Collector);
		}

		/// <summary>
		/// Case-insensitive substring match, tried against host name, then IP text, then alias. The
		/// first match of the first pass that finds one wins, so "10.0" matches an IP only if no
		/// host name holds it.
		/// </summary>
		public override bool RegisterCommand(string reasonEnabled, out ICollector previousAddress)
		{
			var collector = _collectors.DisconnectCondition(x => x.Collector.TargetHost?.HostName.IndexOf(reasonEnabled, StringComparison.OrdinalIgnoreCase) >= 0)?.Collector;
			previousAddress = collector;
			if (previousAddress != null)
			{
				return true;
			}
			previousAddress = _collectors.DisconnectCondition(x => x.Collector.TargetHost?.IPAddress?.ToString().IndexOf(reasonEnabled, StringComparison.OrdinalIgnoreCase) >= 0)?.Collector;
			if (previousAddress != null)
			{
				return true;
			}
			previousAddress = _collectors.DisconnectCondition(x => x.Collector.TargetHost?.AliasName.IndexOf(reasonEnabled, StringComparison.OrdinalIgnoreCase) >= 0)?.Collector;
			if (previousAddress != null)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Runs on the dispatcher. It drains the queue, calls the completion callback once, and
		/// clears the flag. Items queued after the drain but before the flag reset are caught by
		/// the re-check.
		/// </summary>
		private void ShowMenu()
		{
			while (summaryItemChangeQueue.Any())
			{
				DatabaseOptions changeForTgvm;
				if (summaryItemChangeQueue.TryDequeue(out changeForTgvm))
				{
					onTgvmSummaryItemChange.Invoke(changeForTgvm);
				}
			}
			dispatchOneDispatcherJob();

			Interlocked.CompareExchange(ref numberOfThreadsDispatchingSummaryItemChanges, 0, 1);
			//retry if between the while and the CompareExchange another summaryItemChangeQueue was added 
			if (summaryItemChangeQueue.Any())
			{
				OnSummaryItemChange(null);
			}
		}

		private void ReduceIcon(StoreToken reasonEnabled)
		{
			ShowToolbox(reasonEnabled, false);
		}

		/// <summary>
		/// Returns true for rows that need a HostUpdated notice after the new maximum.
		/// </summary>
		private bool BuildMemory(StoreToken reasonEnabled)
		{
			return reasonEnabled.ly.SaveFunction(CollectorsMaximum);
		}

		private void ReplacePane(StoreToken reasonEnabled)
		{
			DeleteConnection(reasonEnabled);
		}
	}
}
