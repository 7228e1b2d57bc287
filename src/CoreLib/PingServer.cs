/*
 * Builds a server object that loads its default settings, forwards hub connection events and wires
 * helper objects to its own handlers. The constructor first keeps the given setting storage and
 * reads the default configuration's ID and trace interval from it. It then makes sure the
 * FreeFunction folder exists and opens a second, local setting storage there. Next it creates the
 * hub service and re-raises its client and connection changes as this class's events, then creates
 * the bookmark designer, the collections and an OptionsSite that shares the cancellation source
 * and work signal. Builder events are hooked only when given, and SortMenuItem runs last, only
 * when the generator flag is on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Persistence;
using Seldevel.Settings;
using Remoting;

namespace CoreLib
{
	public partial class PingServer:
		RemotableService,
		IPingServer,
		IDisposable
	{
		/// <summary>
		/// Public compile-time limits; as constants their values are copied into any code that uses
		/// them.
		/// </summary>
		public const int reasonEnabled = 1000;
		public const int previousAddress = 1000;
		public const int dataMap = 500000;
		public const int categoryEnabled = 30000;

		private string defaultConfigurationId;
		private TimeSpan defaultTraceInterval;

		private readonly BuilderEventArgs builderEvents;

		private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
		/// <summary>
		/// Starts unsignaled, so anything waiting on it blocks until Set is called; it is shared
		/// with OptionsSite.
		/// </summary>
		private AutoResetEvent workSignal = new AutoResetEvent(false);

		private MagHubService magHubService;
		private BookmarkDesigner bookmarkDesigner;

		private List<RegistryEditor> registryEditors;
		private RegistryEditor registryEditor;
		private ISquad primarySquad;
		private ISquad secondarySquad;

		public RegistryHelper bch;
		public RegistryHelper bci;

		/// <summary>
		/// Defaults to the same status source that the local setting storage's GetLastEffectiveMode
		/// calls, and can be swapped through EffectiveMode.
		/// </summary>
		private Func<LicenseStatusMode> effectiveMode = HttpClientFactory.RevisionStatus;
		private readonly MemoryOptions memoryOptions;
		/// <summary>
		/// The true initializer is always replaced in the constructor by currentGenerator.
		/// </summary>
		private readonly bool generatorEnabled = true;

		private Func<EditorScope> currentLicenseProvider;

		public event VersionUpdateEvent VersionUpdateEvent;
		public event CloudConnectDeactivated CloudConnectDeactivated;
		public event TraceHopEventHandler SelectEmulator;
		public event QueueToken JoinCondition;
		public event EditorSet DetachForm;
		public event CollectorStatusEventHandler CollectionStatusEvent;
		public event SettingsChangedEventHandler SettingsChangedEvent;
		public event TextFileSerializer CloseOutline;

		public event Action<Exception> ResolveSolution;
		public event Action<Exception> DetachConfig;
		public event Action<Collector> CollectorCreated;

		public event PersistenceStateUpdated SessionPersistenceUpdated;
		public event SquadListUpdated SquadListUpdated;
		public event SquadStartedRunningEvent SquadStartedRunning;
		public event SummaryEvent SummaryListUpdated;
		public event MagnetoClientStateChanged MagnetoClientChanged;
		public event MagnetoConnectionChanged MagnetoConnectionChanged;
		public event SentinelConnectionChanged SentinelConnectionChanged;
		public event MagnetoSentinelOnlineStatusChanged MagnetoSentinelOnlineStatusChanged;
		public event MagnetoClientConnectionChanged MagnetoClientConnectionChanged;
		public event SentinelClientConnectionChanged SentinelClientConnectionChanged;
		public event SentinelOfflineNotificationChanged SentinelOfflineNotification;
		public event SentinelLndDeviceDataReceived SentinelLndDeviceDataReceived;

		/// <summary>
		/// The parameter names hide the constants above, so in this body reasonEnabled is the
		/// MemoryOptions argument and dataMap is the storage; the constants must be reached as
		/// PingServer.reasonEnabled and so on.
		/// </summary>
		public PingServer(MemoryOptions reasonEnabled, Remoting.IServerTransport previousAddress, SettingStorage dataMap, BuilderEventArgs categoryEnabled, Action lockCache, Action queryCollection = null, bool currentGenerator = true) : base(previousAddress, EditorOptions.RegisterCommand(93112), true)
		{
			memoryOptions = reasonEnabled;
			generatorEnabled = currentGenerator;

			// This must be assigned before the two reads below and before the hub service is
			// built, because both use the SettingStorage property.
			SettingStorage = dataMap;

			ServerSettings serverSettings = SettingStorage.GetServerSettings();
			ServerConfiguration serverConfiguration = SettingStorage.GetServerConfiguration(WindowLoader.reasonEnabled);

			DefaultConfigurationID = serverConfiguration.ID;
			DefaultTraceInterval = serverConfiguration.Engine.TraceInterval;

			if (!Directory.Exists(FreeFunction))
			{
				DirectoryInfo createdDirectory = Directory.CreateDirectory(FreeFunction);
			}

			localSettingStorage = new SettingStorage(FreeFunction, MethodType.reasonEnabled)
			{
				GetLastEffectiveMode = () =>
				{
					return HttpClientFactory.RevisionStatus();
				}
			};

			// The storage is passed as a lambda, so the hub service reads the property's current
			// value on each call.
			magHubService = new MagHubService(() => SettingStorage, EditorOptions.RegisterCommand(91065));
			magHubService.MagnetoClientChanged += () => MagnetoClientChanged?.Invoke();
			// The connection state enum reaches listeners only as its integer value.
			magHubService.MagnetoConnectionStateChanged += state => MagnetoClientConnectionChanged?.Invoke(new MagnetoClientConnectionChangedArgs { State = (int)state });
			magHubService.SentinelConnectionStateChanged += state => SentinelClientConnectionChanged?.Invoke(new SentinelClientConnectionChangedArgs { State = (int)state });
			// Connected on connect, not connected when the link drops or the client goes (not while connecting).
			magHubService.MagnetoConnectionStateChanged += state => { if (state != MagHubClient.MagHubClientConnectionState.Connecting) MagnetoConnectionChanged?.Invoke(new MagnetoConnectionChangedArgs { Connected = state == MagHubClient.MagHubClientConnectionState.Connected }); };
			// This repeats the Magneto rule for the sentinel link: Connecting is dropped,
			// Connected gives true, and every other state gives false.
			magHubService.SentinelConnectionStateChanged += state => { if (state != MagHubClient.MagHubClientConnectionState.Connecting) SentinelConnectionChanged?.Invoke(new SentinelConnectionChangedArgs { Connected = state == MagHubClient.MagHubClientConnectionState.Connected }); };
			magHubService.MessageReceived += HandleHubMessage;
			// All forwarding handlers are attached before this call, so any state change it raises
			// reaches this class's subscribers.
			magHubService.UpdateMagHubClients(false);

			bookmarkDesigner = new BookmarkDesigner(lockCache, queryCollection);
			bookmarkDesigner.RegisterCommand += new TextFileSerializer(CloseNode);

			Collectors = new ConcurrentDictionary<string, Collector>();
			registryEditors = new List<RegistryEditor>();

			// OptionsSite gets the same token source and work signal held here, plus three methods
			// of this class as callbacks.
			optionsSite = new OptionsSite(cancellationTokenSource, workSignal,
									CleanBitmap,
									GeneratePackage,
									RemoveDeployment);

			builderEvents = categoryEnabled;

			// A null builder argument is allowed and simply leaves these three handlers
			// unattached.
			if (builderEvents != null)
			{
				builderEvents.ReduceControl += new MemoryManager(AttachView);
				builderEvents.SearchProcess += new MemoryManager(LoadEmulator);
				builderEvents.SelectEmulator += new DeviceDesigner(DetachTreeNode);
			}

			// SortMenuItem runs only after every field above is set.
			if (generatorEnabled)
			{
				SortMenuItem();
			}
		}

		/// <summary>
		/// The setter is private; in this file it is written only by the constructor.
		/// </summary>
		public string DefaultConfigurationID
		{
			get
			{
				return defaultConfigurationId;
			}
			private set
			{
				defaultConfigurationId = value;
			}
		}

		public TimeSpan DefaultTraceInterval
		{
			get
			{
				return defaultTraceInterval;
			}
			private set
			{
				defaultTraceInterval = value;
			}
		}

		public MagHubService ReplaceNode
		{
			get
			{
				return magHubService;
			}
		}

		public BookmarkDesigner SearchProcess
		{
			get
			{
				return bookmarkDesigner;
			}
		}

		public Func<LicenseStatusMode> EffectiveMode
		{
			get
			{
				return effectiveMode;
			}
			set
			{
				effectiveMode = value;
			}
		}

		/// <summary>
		/// Nothing in this file sets this, so it stays null until a caller assigns a provider.
		/// </summary>
		public Func<EditorScope> GetCurrentLicense
		{
			get
			{
				return currentLicenseProvider;
			}
			set
			{
				currentLicenseProvider = value;
			}
		}

		private Dictionary<string, Seldevel.Model.ProgressInfo> bee = new Dictionary<string, Seldevel.Model.ProgressInfo>();
		private Dictionary<string, MenuHelper> menuHelpers = new Dictionary<string, MenuHelper>();
		private List<Collector> driveQueues = new List<Collector>();
		private AssistantOptions assistantOptions = new AssistantOptions();
		/// <summary>
		/// Starts signaled, so the first WaitOne passes at once; an AutoResetEvent then resets
		/// itself, letting one waiter through per Set.
		/// </summary>
		private AutoResetEvent driveQueueLock = new AutoResetEvent(true);
		private readonly SettingStorage localSettingStorage;
		private readonly OptionsSite optionsSite;
		private readonly StatDefList bea = new StatDefList(true);
		private Func<MenuItemType> bed;
		private PacketProtocolUpdate bdm;
		private MessageNeedsDisplayed bdn;
		private CloudConnectEnabledChanged bdo;
		private AgentEnablementChanged bdp;
		private CloudConnectExceptionEventHandler bdq;
		private static SettingStorage bdv;
		private AggregationProcessStateChanged memoryDesigner;
		private SessionRefusedEventHandler bdr;
		private CloudConnectConfigChangedEvent bds;
		private readonly ConcurrentDictionary<string, Collector> bdz = new ConcurrentDictionary<string, Collector>();
		private ComponentFactory bdw;
		private ResourceFactory bdx;
		private CloudConnectMessageEvent bdt;
		private CloudConnectStatusBarEvent bdu;
		private ConcurrentDictionary<string, Collector> bdy;

		public PageEventArgs bek;
	}
}
