/*
 * Gathers many small internal sealed classes in CoreLib. Each exposes one static RegisterCommand
 * method that does a single elementary step: a cast, an as-conversion, an array length turned into
 * UIntPtr, a TimeSpan or string comparison, a typeof handle, or resetting a ref argument to its
 * default value. Other classes carry only one mutable static field named reasonEnabled, which
 * belongs to its own class and stays null or zero until something assigns it. The rest declares
 * delegates, interfaces, enums and two structs that fix signatures and value layouts. No member
 * here calls another, so beyond those static fields no state or call order links them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Jint;
using MacAddressVendorLookup;
using MagHubShared.Data_Transfer_Objects;
using MagHubShared.Messaging.Messages.SentinelMessages;
using MetaUI;
using Microsoft.Data.Sqlite;
using NGraphics;
using SQLitePCL;
using SsdpRadar;
using static CoreLib.WindowList;
using Seldevel.Alerts;
using Seldevel.Alerts.Actions;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.ExceptionManagement;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.PacketGenerator;
using Seldevel.Persistence;
using Seldevel.Settings;
using Zeroconf;

namespace CoreLib
{
    internal sealed class ToolboxHelper
    {
        /// <summary>
        /// Returns the runtime handle of System.Diagnostics.Process. Type.GetTypeFromHandle on the
        /// result gives back typeof(Process), and every call returns an equal handle.
        /// </summary>
        internal static RuntimeTypeHandle RegisterCommand()
        {
            return typeof(Process).TypeHandle;
        }
    }
    internal sealed class ToolboxList
    {
        /// <summary>
        /// Overwrites the caller's variable with a default TaskAwaiter&lt;IZeroconfHost&gt;, whose
        /// task reference is null. The awaiter the variable held before is dropped, and the task it
        /// referred to is left untouched.
        /// </summary>
        internal static void RegisterCommand(ref TaskAwaiter<IZeroconfHost> parent)
        {
            parent = new TaskAwaiter<IZeroconfHost>();
        }
    }
    internal sealed class ToolboxProvider
    {
        /// <summary>
        /// Plain cast: a null argument comes back as null, and an object of an unrelated type
        /// throws InvalidCastException instead.
        /// </summary>
        internal static ClientSentinelInfo RegisterCommand(Object parent)
        {
            return (ClientSentinelInfo)parent;
        }
    }
    internal sealed class ToolboxScope
    {
        /// <summary>
        /// Relies on interface covariance. A List&lt;String&gt; passes because String is a
        /// reference type, but a List&lt;Int32&gt; throws InvalidCastException, since variance does
        /// not apply to value-type arguments. A null argument comes back as null.
        /// </summary>
        internal static IEnumerable<Object> RegisterCommand(Object parent)
        {
            return (IEnumerable<Object>)parent;
        }
    }
    internal sealed class ToolboxService
    {
        /// <summary>
        /// Returns the element count as UIntPtr: a three-element array gives 3 and an empty one
        /// gives 0. Length is never negative, so the conversion cannot wrap. A null array throws
        /// NullReferenceException when Length is read.
        /// </summary>
        internal static UIntPtr RegisterCommand(Object[] parent)
        {
            return (UIntPtr)parent.Length;
        }
    }
    internal sealed class ToolboxStack
    {
        internal static OutlineService RegisterCommand(Object parent)
        {
            return (OutlineService)parent;
        }
    }
    internal sealed class ToolboxStream
    {
        /// <summary>
        /// Strict comparison, so equal spans give false: 5 s against 5 s is false, while 4 s
        /// against 5 s is true. A negative span orders below TimeSpan.Zero and so compares as less
        /// than any positive span.
        /// </summary>
        internal static Boolean RegisterCommand(TimeSpan parent, TimeSpan userCell)
        {
            return parent < userCell;
        }
    }
    internal sealed class ToolboxType
    {
        /// <summary>
        /// Same length-to-UIntPtr conversion as ToolboxService.RegisterCommand, applied to Host
        /// arrays; a null array again throws.
        /// </summary>
        internal static UIntPtr RegisterCommand(Host[] parent)
        {
            return (UIntPtr)parent.Length;
        }
    }
    internal sealed class TreeNodeCollection
    {
        /// <summary>
        /// Same reset as ToolboxList.RegisterCommand, for an awaiter of DirectoryList.
        /// </summary>
        internal static void RegisterCommand(ref TaskAwaiter<DirectoryList> parent)
        {
            parent = new TaskAwaiter<DirectoryList>();
        }
    }
    internal sealed class TreeNodeDesigner
    {
        /// <summary>
        /// Same reset, for an awaiter of SsdpDevice.
        /// </summary>
        internal static void RegisterCommand(ref TaskAwaiter<SsdpDevice> parent)
        {
            parent = new TaskAwaiter<SsdpDevice>();
        }
    }
    internal sealed class TreeNodeInfo
    {
        /// <summary>
        /// Same reset, for an awaiter of SentinelInfo.
        /// </summary>
        internal static void RegisterCommand(ref TaskAwaiter<SentinelInfo> parent)
        {
            parent = new TaskAwaiter<SentinelInfo>();
        }
    }
    internal sealed class TreeNodeProvider
    {
        /// <summary>
        /// Returns the handle of SerializableSetting; every call returns an equal value.
        /// </summary>
        internal static RuntimeTypeHandle RegisterCommand()
        {
            return typeof(SerializableSetting).TypeHandle;
        }
    }
    internal sealed class TreeNodeResolver
    {
        /// <summary>
        /// Resets a ConfiguredTaskAwaiter, the awaiter type produced by ConfigureAwait. Its default
        /// value, like the TaskAwaiter defaults above, refers to no task.
        /// </summary>
        internal static void RegisterCommand(ref ConfiguredTaskAwaitable<StoreToken>.ConfiguredTaskAwaiter parent)
        {
            parent = new ConfiguredTaskAwaitable<StoreToken>.ConfiguredTaskAwaiter();
        }
    }
    internal sealed class TreeNodeSerializer
    {
        /// <summary>
        /// Cast that throws InvalidCastException for any object that is not a
        /// MessageNeedsDisplayed.
        /// </summary>
        internal static MessageNeedsDisplayed RegisterCommand(Object parent)
        {
            return (MessageNeedsDisplayed)parent;
        }
    }
    internal sealed class VectorCollection
    {
        /// <summary>
        /// Delegate cast: only an instance of the BookmarkConverter type succeeds. An Activity
        /// delegate, declared below with the identical ILicense signature, still throws
        /// InvalidCastException, because delegate types with matching signatures do not convert to
        /// one another.
        /// </summary>
        internal static BookmarkConverter RegisterCommand(Object parent)
        {
            return (BookmarkConverter)parent;
        }
    }
    internal sealed class VectorConverter
    {
        /// <summary>
        /// Length of an IRouteHostStat array as UIntPtr; for example, two elements give 2.
        /// </summary>
        internal static UIntPtr RegisterCommand(IRouteHostStat[] parent)
        {
            return (UIntPtr)parent.Length;
        }
    }
    internal sealed class VectorEditor
    {
        /// <summary>
        /// Expects a genuine Action&lt;IConfigurationChangedArgs&gt;. A
        /// ConfigurationChangedEventHandler has the same signature but fails this cast; that type
        /// is the one VectorSerializer.RegisterCommand accepts.
        /// </summary>
        internal static Action<IConfigurationChangedArgs> RegisterCommand(Object parent)
        {
            return (Action<IConfigurationChangedArgs>)parent;
        }
    }
    internal sealed class VectorEventArgs
    {
        /// <summary>
        /// Uses String's != operator, an ordinal comparison of contents rather than of references.
        /// Two separately built "ab" strings give false, "A" against "a" gives true, two nulls give
        /// false, and null against "x" gives true.
        /// </summary>
        internal static Boolean RegisterCommand(String parent, String userCell)
        {
            return parent != userCell;
        }
    }
    internal sealed class VectorInfo
    {
        /// <summary>
        /// as-conversion: null, or an object of another type, yields null instead of throwing, so
        /// the caller has to test the result.
        /// </summary>
        internal static DirectoryHelper RegisterCommand(Object parent)
        {
            return parent as DirectoryHelper;
        }
    }
    internal sealed class VectorInvoker
    {
        /// <summary>
        /// Element count of an AngleSharp mutation-record array as UIntPtr.
        /// </summary>
        internal static UIntPtr RegisterCommand(AngleSharp.Dom.IMutationRecord[] parent)
        {
            return (UIntPtr)parent.Length;
        }
    }
    internal sealed class VectorLoader
    {
        /// <summary>
        /// Element count of a VectorManager array as UIntPtr.
        /// </summary>
        internal static UIntPtr RegisterCommand(VectorManager[] parent)
        {
            return (UIntPtr)parent.Length;
        }
    }
    internal sealed class VectorQueue
    {
        /// <summary>
        /// Returns the handle of System.Dynamic.ExpandoObject.
        /// </summary>
        internal static RuntimeTypeHandle RegisterCommand()
        {
            return typeof(ExpandoObject).TypeHandle;
        }
    }
    internal sealed class VectorSerializer
    {
        /// <summary>
        /// Accepts only ConfigurationChangedEventHandler instances. An
        /// Action&lt;IConfigurationChangedArgs&gt; is rejected here, and
        /// VectorEditor.RegisterCommand is the method that accepts it.
        /// </summary>
        internal static ConfigurationChangedEventHandler RegisterCommand(Object parent)
        {
            return (ConfigurationChangedEventHandler)parent;
        }
    }
    internal sealed class VectorService
    {
        /// <summary>
        /// Casts to the SquadStartedRunningEvent delegate declared in this namespace. Any other
        /// delegate type throws InvalidCastException, even one that takes an ISquad.
        /// </summary>
        internal static SquadStartedRunningEvent RegisterCommand(Object parent)
        {
            return (SquadStartedRunningEvent)parent;
        }
    }
    internal sealed class VectorStack
    {
        /// <summary>
        /// Element count of a SerializableSettings array as UIntPtr.
        /// </summary>
        internal static UIntPtr RegisterCommand(SerializableSettings[] parent)
        {
            return (UIntPtr)parent.Length;
        }
    }
    internal sealed class ViewCollection
    {
        /// <summary>
        /// Casts to ClientAlertActionFiredHandler, declared below; null passes through as null.
        /// </summary>
        internal static ClientAlertActionFiredHandler RegisterCommand(Object parent)
        {
            return (ClientAlertActionFiredHandler)parent;
        }
    }
    internal sealed class ViewDesigner
    {
        /// <summary>
        /// Returns null, without throwing, when the argument is not a PluginLoader.
        /// </summary>
        internal static PluginLoader RegisterCommand(Object parent)
        {
            return parent as PluginLoader;
        }
    }
    internal sealed class ViewInvoker
    {
        /// <summary>
        /// Because as follows inheritance, any subclass of SettingsBase also comes back non-null.
        /// </summary>
        internal static SettingsBase RegisterCommand(Object parent)
        {
            return parent as SettingsBase;
        }
    }
    internal sealed class ViewSerializer
    {
        internal static RuntimeTypeHandle RegisterCommand()
        {
            // Returns the handle of System.Void, the type that typeof(void) names.
            return typeof(void).TypeHandle;
        }
    }
    internal sealed class ViewService
    {
        /// <summary>
        /// Element count of a RouteMessageData array as UIntPtr.
        /// </summary>
        internal static UIntPtr RegisterCommand(RouteMessageData[] parent)
        {
            return (UIntPtr)parent.Length;
        }
    }
    internal sealed class ViewTable
    {
        /// <summary>
        /// Casts to the PacketProtocolUpdate delegate declared below, which takes
        /// ICloudConnectConfigChangedArgs.
        /// </summary>
        internal static PacketProtocolUpdate RegisterCommand(Object parent)
        {
            return (PacketProtocolUpdate)parent;
        }
    }
    internal sealed class WindowFactory
    {
        /// <summary>
        /// Returns the handle of PathInfo.
        /// </summary>
        internal static RuntimeTypeHandle RegisterCommand()
        {
            return typeof(PathInfo).TypeHandle;
        }
    }
    internal sealed class WindowQueue
    {
        /// <summary>
        /// Plain cast to MagnetoConnectionChanged; a mismatched object throws InvalidCastException.
        /// </summary>
        internal static MagnetoConnectionChanged RegisterCommand(Object parent)
        {
            return (MagnetoConnectionChanged)parent;
        }
    }
    internal sealed class WindowService
    {
        /// <summary>
        /// Resets a non-generic TaskAwaiter to its default, which refers to no task.
        /// </summary>
        internal static void RegisterCommand(ref TaskAwaiter parent)
        {
            parent = new TaskAwaiter();
        }
    }
    internal sealed class WindowSettings
    {
        /// <summary>
        /// Casts to TargetHostChangedEventHandler, declared below; any other delegate type throws
        /// InvalidCastException.
        /// </summary>
        internal static TargetHostChangedEventHandler RegisterCommand(Object parent)
        {
            return (TargetHostChangedEventHandler)parent;
        }
    }
    internal sealed class WindowType
    {
        /// <summary>
        /// Only a delegate created as EventHandler&lt;PacketInformation&gt; passes.
        /// EventHandler&lt;TEventArgs&gt; declares no variance, so an EventHandler of a related
        /// argument type throws.
        /// </summary>
        internal static EventHandler<PacketInformation> RegisterCommand(Object parent)
        {
            return (EventHandler<PacketInformation>)parent;
        }
    }
    internal sealed class XmlFileConverter
    {
        /// <summary>
        /// Yields null rather than throwing when the argument is not a BatchUpdateMessage.
        /// </summary>
        internal static BatchUpdateMessage RegisterCommand(Object parent)
        {
            return parent as BatchUpdateMessage;
        }
    }
    internal sealed class XmlFileDesigner
    {
        /// <summary>
        /// Sets the caller's nullable DateTime to null. HasValue becomes false, and reading Value
        /// afterwards throws InvalidOperationException.
        /// </summary>
        internal static void RegisterCommand(ref DateTime? parent)
        {
            parent = new DateTime?();
        }
    }
    internal sealed class XmlFileEventArgs
    {
        /// <summary>
        /// Succeeds only for an actual String[] or null. An Object[] whose elements are all strings
        /// still throws InvalidCastException, because the runtime checks the array's own element
        /// type.
        /// </summary>
        internal static String[] RegisterCommand(Object parent)
        {
            return (String[])parent;
        }
    }
    internal sealed class XmlFileList
    {
        /// <summary>
        /// Allocates parent elements, each at the enum's zero value. An argument of 4 gives four
        /// zeroed entries, 0 gives an empty array, and a negative count throws OverflowException.
        /// </summary>
        internal static MenuType[] RegisterCommand(Int32 parent)
        {
            return new MenuType[parent];
        }
    }
    internal sealed class XmlFileSerializer
    {
        /// <summary>
        /// Resets the caller's enumerator to a default List&lt;SampleSetMessageData&gt;.Enumerator,
        /// which is not bound to any list.
        /// </summary>
        internal static void RegisterCommand(ref List<SampleSetMessageData>.Enumerator parent)
        {
            parent = new List<SampleSetMessageData>.Enumerator();
        }
    }
    internal sealed class XmlFileToken
    {
        /// <summary>
        /// Returns the handle of System.UInt32.
        /// </summary>
        internal static RuntimeTypeHandle RegisterCommand()
        {
            return typeof(UInt32).TypeHandle;
        }
    }
    internal sealed class ActionDesigner
    {
        /// <summary>
        /// Mutable static slot, null until something in the assembly assigns it. Every
        /// reasonEnabled field below belongs to its own class, so assigning one leaves the others
        /// unchanged, and nothing here coordinates access from several threads.
        /// </summary>
        internal static ICollector reasonEnabled;
    }
    public delegate void ActionLoader(Host host, Int64 updateNumber);
    internal sealed class ActionStream
    {
        internal static DatabaseOptions reasonEnabled;
    }
    internal sealed class ActivatorDesigner
    {
        internal static DatabaseResolver reasonEnabled;
    }
    internal sealed class ActivatorList
    {
        /// <summary>
        /// Stays null until assigned; readers have to allow for the unset case.
        /// </summary>
        internal static PhysicalAddress reasonEnabled;
    }
    public delegate void ActivatorLoader(Engine engine, PageProvider loader, TreeNodeSet result);
    internal sealed class ActivatorQueue
    {
        internal static PacketInformation reasonEnabled;
    }
    public delegate void SentinelOfflineNotificationChanged(ISentinelOfflineNotificationArgs args);
    public delegate void Activity(ILicense license);
    internal sealed class ActivityCollection
    {
        internal static IDisposable reasonEnabled;
    }
    internal sealed class ActivityManager
    {
        internal static NetworkInterfaceData reasonEnabled;
    }
    public delegate void SummaryEvent();
    internal sealed class AddinDesigner
    {
        internal static TemplateInvoker reasonEnabled;
    }
    /// <summary>
    /// Reports four outcomes in one call. The signature fixes only the parameter types; nothing
    /// here ties the two arrays' lengths to each other or to deletedSampleSetCount.
    /// </summary>
    public delegate void AddinDictionary(Int32[] missingRouteDbIDs, Int64[] failedSampleSetIDLoads, Int32 deletedSampleSetCount, Exception[] deletionExceptions);
    public delegate void AddinInvoker(Exception e);
    internal sealed class AddinLayout
    {
        internal static DialogInfo reasonEnabled;
    }
    internal sealed class AddinTable
    {
        internal static IHost reasonEnabled;
    }
    public delegate void SquadStartedRunningEvent(ISquad runningSquad);
    public delegate void AspectLayout(Exception exception, String collectorID);
    /// <summary>
    /// An implementer has to supply all seventeen methods. Several come in pairs by type:
    /// RegisterCommand returns a ClientSettings and IncreaseConnection accepts one, InsertToolbar
    /// and ShowIcon do the same for ServerSettings, and ReduceControl and SelectEmulator for
    /// MagHubClientSettings.
    /// </summary>
    public interface ISettingsService
    {
        ClientSettings RegisterCommand();
        void IncreaseConnection(ClientSettings parent);
        LayoutInfo QuoteForm(LicenseStatusMode parent);
        void ShowIcon(ServerSettings parent);
        ServerSettings InsertToolbar();
        IMetaStuff SearchStore(String parent);
        IMetaStuff SaveFunction(String parent);
        ServerConfiguration DisconnectCondition(String parent);
        ServerConfiguration CloneStream();
        IBaseConfiguration[] ProcessResource();
        String ReplaceNode();
        MagHubClientSettings ReduceControl();
        void SearchProcess(String parent);
        void SelectEmulator(MagHubClientSettings parent);
        void JoinCondition();
        void DetachForm(String parent);
        String CloseOutline();
    }
    /// <summary>
    /// The values are Left 0, Billion 1 and Right 2. reasonEnabled and dataMap add no values of
    /// their own, so Left == reasonEnabled is true, and an uninitialized field equals both.
    /// ToString on a shared value may print either name.
    /// </summary>
    public enum AssemblyDictionary
    {
        Left,
        Billion,
        Right,
        reasonEnabled = Left,
        dataMap = Right
    }
    internal sealed class AssemblyEventArgs
    {
        internal static IEnumerator<RegistryTree> reasonEnabled;
    }
    internal sealed class AssemblyStack
    {
        internal static ProgressInfo reasonEnabled;
    }
    internal sealed class AssistantStack
    {
        internal static IHostStatDef reasonEnabled;
    }
    internal sealed class AssistantToken
    {
        internal static IPacketGeneratorSettings reasonEnabled;
    }
    public delegate void AssistantType(IProgressChangedEventArgs args);
    public interface BitmapProvider
    {
        IList<DeviceSettings> RegisterCommand();
    }
    internal sealed class BitmapSite
    {
        internal static List<ComponentTree> reasonEnabled;
    }
    internal sealed class BitmapType
    {
        internal static IEnumerator<Exception> reasonEnabled;
    }
    public delegate void BookmarkConverter(ILicense license);
    internal sealed class BookmarkEventArgs
    {
        internal static IEnumerator<ExceptionBundle> reasonEnabled;
    }
    internal sealed class BookmarkLayout
    {
        internal static IImageCanvas reasonEnabled;
    }
    internal sealed class BookmarkList
    {
        internal static Host reasonEnabled;
    }
    public delegate void FinalHopOnlyChangedEventHandler(IFinalHopOnlyChangedArgs finalHopOnly);
    public delegate void BookmarkSerializer(DriveCollection args);
    internal sealed class BookmarkSet
    {
        internal static AggregateException reasonEnabled;
    }
    internal sealed class BookmarkStack
    {
        internal static List<MetaSetting> reasonEnabled;
    }
    public delegate IMetaStuff BookmarkTable(PacketGenInfo info, IPacketGeneratorSettings genSettings);
    internal sealed class BookmarkTree
    {
        internal static Brush reasonEnabled;
    }
    internal sealed class BuilderEditor
    {
        internal static KeyValuePair<String, Object>[] reasonEnabled;
    }
    /// <summary>
    /// Extends IDisposable, so implementers also provide Dispose and instances fit a using
    /// statement. Its three events use delegates declared here: two MemoryManager events pass one
    /// session ID, and the DeviceDesigner event passes a list of them.
    /// </summary>
    public interface BuilderEventArgs : IDisposable
    {
        event Action<Exception> RegisterCommand;
        PackageService IncreaseConnection(String parent, Boolean leavedColumns);
        /// <summary>
        /// The optional defaults (empty strings, zeros, CollectorMode.Local and false) are copied
        /// into each call site at compile time. Changing one here does not reach a caller until
        /// that caller is rebuilt.
        /// </summary>
        PackageService QuoteForm(String parent, String leavedColumns, String layoutProgressCurrentOption = "", String leavedRows = "", Int64 power = 0L, Int64 leavedSheets = 0L, CollectorMode currentGenerator = CollectorMode.Local, Boolean lastUserData = false);
        ISessionSnapshot[] ShowIcon();
        Int64 InsertToolbar(String parent);
        ISessionSyncState[] SearchStore(String parent);
        ISessionSnapshot[] SaveFunction(String parent);
        Boolean DisconnectCondition();
        ContextScope CloneStream(String parent);
        void ProcessResource(Int32 parent);
        String ReplaceNode(String parent);
        event MemoryManager ReduceControl;
        event MemoryManager SearchProcess;
        event DeviceDesigner SelectEmulator;
        String[] JoinCondition();
        void DetachForm(OutlineProvider parent, String leavedColumns, Int64 logCurrentMagnetoOption);
        void CloseOutline(Boolean parent);
        String ResolveSolution(String parent);
        /// <summary>
        /// Both DateTime values come back through out parameters, so the implementation must assign
        /// each on every path that returns.
        /// </summary>
        void DetachConfig(out DateTime parent, out DateTime formCurrentClassKey, String logCurrentMagnetoOption);
        /// <summary>
        /// Read-only: implementers provide only a getter, and callers cannot set the value through
        /// this interface.
        /// </summary>
        NetworkType MasterStorage
        {
            get;
        }
        /// <summary>
        /// Returns a PageManager and also reports three further values through out parameters,
        /// which the implementation must assign before returning.
        /// </summary>
        PageManager DisposeWindow(String parent, out String formCurrentClassKey, out String logCurrentMagnetoOption, out DateTimeRange layoutProgressCurrentOption);
        ISessionSnapshot CloseNode(String parent);
    }
    public delegate void PersistenceModeChangedEventHandler(ISessionPersistenceModeChangedEventArgs args);
    internal sealed class BuilderProvider
    {
        internal static ISquad reasonEnabled;
    }
    /// <summary>
    /// Pairs a raw pointer with an Int32 size. Reading or writing Address needs an unsafe context.
    /// The default value has a null pointer and Size 0, and nothing in the struct keeps Size
    /// consistent with the memory at Address.
    /// </summary>
    public struct ClientDesigner
    {
        unsafe public void* Address;
        public Int32 Size;
    }
    internal sealed class ClientList
    {
        internal static Process reasonEnabled;
    }
    internal sealed class ClientProvider
    {
        internal static StoreCollection reasonEnabled;
    }
    internal sealed class ClientQueue
    {
        internal static Collector reasonEnabled;
    }
    internal sealed class ClientSerializer
    {
        internal static Host[] reasonEnabled;
    }
    internal sealed class ClientStack
    {
        internal static DockingPaneAttribute reasonEnabled;
    }
    public delegate void CloudConnectMessageEvent(ICloudConnectMessageArgs args);
    internal sealed class ClientTree
    {
        internal static Object reasonEnabled;
    }
    internal sealed class CommandConverter
    {
        internal static Task<ILookup<String, String>> reasonEnabled;
    }
    internal sealed class CommandOptions
    {
        internal static IRouteHostStats reasonEnabled;
    }
    internal sealed class CommandProvider
    {
        internal static BufferBlock<StoreProvider> reasonEnabled;
    }
    public interface ComponentAttribute
    {
        /// <summary>
        /// When a caller omits executionResult, it receives -1, a value compiled into that call
        /// site.
        /// </summary>
        Task<Byte[]> RegisterCommand(String parent, ILicense formCurrentClassKey, Int32 executionResult = -1);
    }
    public delegate void ComponentCollection(ComponentTree sampleSet, Boolean createdNewRoute);
    internal sealed class ComponentDesigner
    {
        internal static RegistryTree reasonEnabled;
    }
    public interface ComponentFactory
    {
        /// <summary>
        /// Maps one IPAddress to names, while IncreaseConnection maps a name back to addresses of
        /// the requested AddressFamily, such as InterNetwork or InterNetworkV6.
        /// </summary>
        String[] RegisterCommand(IPAddress parent, Boolean leavedColumns);
        IPAddress[] IncreaseConnection(String parent, AddressFamily currentCounter);
    }
    /// <summary>
    /// Extends IImage, so an implementer provides both IImage's members and these two.
    /// </summary>
    public interface ComponentInfo : IImage
    {
        void EnableInterlacing(Boolean enable);
        void Save(Stream target);
    }
    /// <summary>
    /// The values are None 0, previousAddress 1 and dataMap 2. reasonEnabled aliases None, so a
    /// default instance matches both names.
    /// </summary>
    public enum ComponentLoader
    {
        None,
        previousAddress,
        dataMap,
        reasonEnabled = None
    }
    internal sealed class ComponentStack
    {
        internal static Version reasonEnabled;
    }
    internal sealed class ConditionManager
    {
        internal static ISummary reasonEnabled;
    }
    /// <summary>
    /// Implicit values are 0 and 1; CheckExisting is the default.
    /// </summary>
    public enum ConditionToken
    {
        CheckExisting,
        MakeNew,
        /// <summary>
        /// Alias of MakeNew, value 1; it adds no third state.
        /// </summary>
        previousAddress = MakeNew
    }
    public delegate void AgentEnablementChanged(IAgentEnablementChangedArgs args);
    internal sealed class ConfigOptions
    {
        internal static BookmarkToken reasonEnabled;
    }
    internal sealed class ConfigSettings
    {
        internal static SendEmail reasonEnabled;
    }
    internal sealed class ConfigStream
    {
        internal static SqliteTransaction reasonEnabled;
    }
    public delegate void PacketProtocolUpdate(ICloudConnectConfigChangedArgs args);
    internal sealed class ConnectionContext
    {
        internal static MagHubService reasonEnabled;
    }
    public delegate void SquadListUpdated();
    internal sealed class ConnectionSettings
    {
        internal static Dictionary<Int32, Host> reasonEnabled;
    }
    internal sealed class ContextDesigner
    {
        internal static CommentToken reasonEnabled;
    }
    public delegate void ContextManager(ICollectorStatusEventArgs args);
    public delegate void ContextOptions(Host host, Single latency);
    internal sealed class ContextQueue
    {
        internal static IEnumerable<PageManager> reasonEnabled;
    }
    public interface ContextSite
    {
        void RegisterCommand(StoreType parent);
        StoreType IncreaseConnection();
        void QuoteForm();
        IEnumerable<ReferenceStream> ShowIcon
        {
            get;
        }

    }
    internal sealed class ControlDesigner
    {
        internal static ILicense reasonEnabled;
    }
    internal sealed class ControlDictionary
    {
        internal static UnicastIPAddressInformation[] reasonEnabled;
    }
    internal sealed class ControlEventArgs
    {
        internal static IDataPointBuckets reasonEnabled;
    }
    public interface DatabaseEditor
    {
        List<OutlineConverter> RegisterCommand(Int64 parent, Int32 formCurrentClassKey, DateTime logCurrentMagnetoOption, DateTime layoutProgressCurrentOption);
    }
    /// <summary>
    /// reasonEnabled is 0 and therefore the default of an uninitialized field.
    /// </summary>
    public enum DatabaseFactory
    {
        reasonEnabled,
        /// <summary>
        /// Values 1 and 2 follow in declaration order.
        /// </summary>
        previousAddress,
        dataMap
    }
    internal sealed class DatabaseInvoker
    {
        internal static Task reasonEnabled;
    }
    internal sealed class DatabaseProvider
    {
        internal static NetworkTree reasonEnabled;
    }
    public interface Deployment
    {
        Single RegisterCommand(DiskLoader parent, String executionResult);
    }
    public delegate void ConfigurationChangedEventHandler(IConfigurationChangedArgs args);
    internal sealed class DeploymentLayout
    {
        internal static ComponentTree reasonEnabled;
    }
    public delegate void DeploymentManager(Int32 totalRowCount, Dictionary<Int32, OptionsEditor> updatedRows, Single maxRouteLatency, Boolean zeroSamples);
    internal sealed class DeploymentQueue
    {
        internal static ProcessTrace reasonEnabled;
    }
    public delegate void DeploymentSite(PacketInformation packet);
    public delegate void DeviceDesigner(List<String> sessionIDs);
    internal sealed class DeviceManager
    {
        internal static BufferBlock<SsdpDevice> reasonEnabled;
    }
    internal sealed class DialogDesigner
    {
        internal static IEnumerable<Host> reasonEnabled;
    }
    internal sealed class DialogResolver
    {
        internal static BaseConfiguration reasonEnabled;
    }
    internal sealed class DialogToken
    {
        internal static PropertyInfo reasonEnabled;
    }
    internal sealed class DirectoryEditor
    {
        internal static List<IComment> reasonEnabled;
    }
    public delegate void DirectorySerializer(IHost host, Int32 hop);
    internal sealed class DirectoryService
    {
        internal static ICollectorSessionData[] reasonEnabled;
    }
    public delegate String DirectorySite(RegistrySite sender, OptionsEditor row);
    public delegate void CloudConnectDeactivated(FileHelper args);
    public delegate void DiskDesigner(IRouteChangeEventArgs args);
    /// <summary>
    /// Members run from reasonEnabled 0, which an unset field holds, through DatabaseEmulator 6.
    /// </summary>
    public enum ExportPlatform
    {
        reasonEnabled,
        Magneto,
        Alert,
        Client,
        Collector,
        Ai,
        DatabaseEmulator
    }
    public delegate void MagnetoClientStateChanged();
    public delegate void ClientAlertActionFiredHandler(IClientAlertActionEventArgs args);
    internal sealed class DockingPaneResolver
    {
        internal static MemoryStream reasonEnabled;
    }
    /// <summary>
    /// The members take the implicit values 0, 1 and 2, not distinct bits. Minute is 0, so
    /// HasFlag(Minute) is true for every value, and PinWindow | CIDR gives 3, which matches no
    /// named member.
    /// </summary>
    [Flags]
    public enum LicenseScope
    {
        Minute,
        PinWindow,
        CIDR,
        /// <summary>
        /// These aliases add no values, so previousAddress | dataMap also gives 3.
        /// </summary>
        previousAddress = PinWindow,
        dataMap = CIDR
    }
    internal sealed class DomainAttribute
    {
        internal static EditorScope reasonEnabled;
    }
    public delegate void TargetHostChangedEventHandler(ITargetHostChangedArgs args);
    /// <summary>
    /// Empty is 0, so a default DomainOptions is Empty, and Unassigned is 1.
    /// </summary>
    public enum DomainOptions
    {
        Empty,
        Unassigned
    }
    public interface DomainResolver
    {
        MenuResolver IncreaseConnection(Int64 parent);
        /// <summary>
        /// Takes three separate sequences. This signature does not require them to have matching
        /// lengths.
        /// </summary>
        void QuoteForm(Int64 parent, DateTime currentCounter, TimeSpan leavedColumns, IEnumerable<OutlineConverter> leavedRows, IEnumerable<Int32> leavedSheets, IEnumerable<RegistryTree> logCurrentHostOption);
        ActivityScope ShowIcon(Int64 parent, TimeSpan currentCounter);
        ActivityScope InsertToolbar(Int64 parent, TimeSpan currentCounter);
        void SearchStore(Int64 parent);
        Boolean SaveFunction(String parent, Int32 currentCounter);
        /// <summary>
        /// Returns a list and also reports an Int32 and an Int64 through out parameters, which the
        /// implementation must assign.
        /// </summary>
        List<Int32> DisconnectCondition(PackageService parent, DateTime currentCounter, DateTime leavedColumns, out Int32 leavedRows, out Int64 leavedSheets);
        EmulatorSite CloneStream(IEnumerable<ComponentTree> parent, Host currentCounter, DateTime leavedColumns);
        /// <summary>
        /// The final Func&lt;CollectorStatus&gt; lets the implementation fetch the status at a time
        /// of its choosing, rather than receiving a value fixed at call time.
        /// </summary>
        void ProcessResource(String parent, DateTime currentCounter, TimeSpan leavedColumns, ConditionContext leavedRows, Hosts leavedSheets, Func<CollectorStatus> logCurrentHostOption);
        /// <summary>
        /// Read-write property: implementers provide both a getter and a setter.
        /// </summary>
        ActivityScope ReplaceNode
        {
            get;
            set;
        }

    }
    /// <summary>
    /// Three values, 0 to 2, with reasonEnabled as the zero default.
    /// </summary>
    public enum DomainStream
    {
        reasonEnabled,
        previousAddress,
        dataMap
    }
    internal sealed class DomainType
    {
        internal static Func<DateTime, String> reasonEnabled;
    }
    public delegate void DriveConverter(XmlFileLoader state);
    internal sealed class DriveEventArgs
    {
        internal static GroupTree reasonEnabled;
    }
    internal sealed class DriveResolver
    {
        internal static IList reasonEnabled;
    }
    internal sealed class DriveTable
    {
        internal static IEnumerable<SmtpAttachment> reasonEnabled;
    }
    internal sealed class EditorEditor
    {
        internal static FocusRange reasonEnabled;
    }
    public interface EditorResolver
    {
        void RegisterCommand();
    }
    public delegate void EditorSet(INextTraceStartedEventArgs args);
    internal sealed class EmulatorDictionary
    {
        internal static SqliteDataReader reasonEnabled;
    }
    internal sealed class EmulatorInfo
    {
        internal static PacketInformation[] reasonEnabled;
    }
    internal sealed class EmulatorList
    {
        internal static IFormatProvider reasonEnabled;
    }
    internal sealed class EmulatorSet
    {
        internal static RouteHosts reasonEnabled;
    }
    internal sealed class EmulatorStack
    {
        internal static IEnumerator<DeviceToken.XmlFileType> reasonEnabled;
    }
    /// <summary>
    /// Two values: reasonEnabled 0, the default, and previousAddress 1.
    /// </summary>
    public enum FileAttribute
    {
        reasonEnabled,
        previousAddress
    }
    [Remoting.Contract(1)]
    public interface FileHelper
    {
        [Remoting.Member(1)]
        Boolean ShouldUninstall
        {
            get;
            set;
        }

    }
    /// <summary>
    /// Four Double fields, all 0.0 by default. As a struct, the whole set is copied on assignment,
    /// so changing a copy leaves the source unchanged.
    /// </summary>
    public struct FileSet
    {
        public Double reasonEnabled;
        public Double previousAddress;
        public Double dataMap;
        public Double categoryEnabled;
    }
    internal sealed class FileType
    {
        internal static StoreOptions reasonEnabled;
    }
    internal sealed class Form
    {
        internal static MacVendorBinaryReader reasonEnabled;
    }
    internal sealed class FormContext
    {
        internal static OptionsProvider reasonEnabled;
    }
    /// <summary>
    /// The timeout defaults to default(TimeSpan), which is TimeSpan.Zero, whenever a call through
    /// this delegate type omits it.
    /// </summary>
    public delegate void FormDesigner(Action action, TimeSpan timeout = default(TimeSpan));
    public delegate void FormInfo(Alert alert, AlertAction action, String message);
    internal sealed class FormOptions
    {
        internal static EmulatorSite reasonEnabled;
    }
    internal sealed class FormResolver
    {
        internal static ProcessViewModel reasonEnabled;
    }
    public delegate void FunctionHelper(Alert alert, AlertAction action);
    internal sealed class FunctionInvoker
    {
        internal static PackageService reasonEnabled;
    }
    /// <summary>
    /// Overloads SaveFunction and ReplaceNode, so an implementer must provide every overload
    /// listed: a single Int32 form and the longer form of each.
    /// </summary>
    public interface FunctionStack
    {
        ISquad[] RegisterCommand();
        void IncreaseConnection(Int32 parent);
        void QuoteForm(ISquad parent);
        ISquad ShowIcon(String parent);
        ISquadSession[] InsertToolbar(Int32 parent);
        void SearchStore(ISquadSession parent);
        void SaveFunction(Int32 parent);
        void SaveFunction(String parent, Int32 currentCounter);
        void DisconnectCondition(ISquadSummary parent);
        void CloneStream(ISquadSummaryEntry parent);
        void ProcessResource(Int32 parent);
        void ReplaceNode(Int32 parent);
        void ReplaceNode(Int32 parent, String currentCounter, Int32 leavedColumns);
        ISquadSummary[] ReduceControl(Int32 parent);
        void SearchProcess(String parent);
    }
    internal sealed class FunctionTable
    {
        internal static ISQLite3Provider reasonEnabled;
    }
    internal sealed class FunctionType
    {
        internal static ViewManager reasonEnabled;
    }
    internal sealed class GroupEventArgs
    {
        internal static IEnumerator<ComponentTree> reasonEnabled;
    }
    internal sealed class GroupQueue
    {
        internal static List<Int64> reasonEnabled;
    }
    /// <summary>
    /// Extends IDisposable, and ProcessResource takes a CancellationToken that lets the caller
    /// signal cancellation.
    /// </summary>
    public interface GroupSettings : IDisposable
    {
        void RegisterCommand(String parent, DateTimeRange currentCounter);
        String IncreaseConnection(String parent);
        void QuoteForm(Int64 parent);
        void ShowIcon(Boolean parent);
        void InsertToolbar(out DateTime parent, Int64 currentCounter, String leavedColumns);
        /// <summary>
        /// Returns a Boolean and also sets two DateTime out values, which the implementation must
        /// assign.
        /// </summary>
        Boolean SearchStore(out DateTime parent, out DateTime currentCounter, String leavedColumns, Int64 leavedRows);
        RegistryTree SaveFunction(ConditionContext parent, Int64 currentCounter, DateTime leavedColumns, out Int32 leavedRows);
        Int64 DisconnectCondition(String parent, Int64 currentCounter);
        /// <summary>
        /// Both flags default to false when omitted, and those defaults are compiled into each call
        /// site.
        /// </summary>
        void CloneStream(String parent, Boolean currentCounter = false, Boolean leavedColumns = false);
        void ProcessResource(CancellationToken parent);
    }
    /// <summary>
    /// A factory signature of twelve parameters returning a Collector. Any method with the same
    /// parameter types, in this order, can bind to it.
    /// </summary>
    public delegate Collector GroupToken(String targetDescription, IPAddress targetIP, String targetHostname, String configID, TimeSpan traceInterval, String newSessionID, Int64 hubSessionID, CollectorMode mode, String magnetoID, String sentinelID, Int64 hubSentinelID, Boolean autoStart);
    internal sealed class IconAttribute
    {
        internal static NetworkInterface[] reasonEnabled;
    }
    public delegate void SentinelConnectionChanged(ISentinelConnectionChangedArgs args);
    public delegate void MagnetoClientConnectionChanged(IMagnetoClientConnectionChangedArgs args);
    internal sealed class IconTable
    {
        internal static Single[] reasonEnabled;
    }
    internal sealed class Image
    {
        internal static IEnumerator<String> reasonEnabled;
    }
    internal sealed class ImageFactory
    {
        internal static ICSharpCode.SharpZipLib.Zip.ZipFile reasonEnabled;
    }
    internal sealed class ImageSet
    {
        internal static DialogStack reasonEnabled;
    }
    public delegate void SentinelClientConnectionChanged(ISentinelClientConnectionChangedArgs args);
    internal sealed class LineTree
    {
        internal static IHostStatDef[] reasonEnabled;
    }
    internal sealed class MemoryConverter
    {
        internal static List<Task<QueueStream>> reasonEnabled;
    }
    public delegate void AggregationProcessStateChanged(IAggregationProcessState args);
    /// <summary>
    /// The event type that BuilderEventArgs uses for ReduceControl and SearchProcess, passing a
    /// single session ID.
    /// </summary>
    public delegate void MemoryManager(String sessionID);
}
