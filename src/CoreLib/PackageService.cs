/*
 * Contract for a session-like object holding several identifiers, a collector mode, a persistence
 * mode and a dynamic-DNS mode, plus many methods that read or change ComponentTree and
 * RegistryTree data, most scoped by a ConditionContext and a Hosts value. It also raises four
 * events, takes ExceptionBundle values and returns a list of them, and exposes read-only flags
 * such as FinalHopOnly and TestXmlFile.
 */
using Seldevel.Controller;
using Seldevel.Model;
using System;
using Seldevel.Persistence;

namespace CoreLib
{
    public interface PackageService
    {
        event AddinDictionary RegisterCommand;
        /// <summary>
        /// QueueLayout takes no arguments, so this event passes no data to its handlers.
        /// </summary>
        event QueueLayout IncreaseConnection;
        long DbID { get; }
        string SessionID { get; set; }
        long HubSessionID { get; set; }
        string SentinelID { get; set; }
        long HubSentinelID { get; set; }
        string MagnetoID { get; set; }
        CollectorMode CollectorMode { get; set; }
        /// <summary>
        /// Has no setter, so it cannot be assigned through this interface.
        /// </summary>
        SessionPersistenceMode PersistenceMode { get; }
        event Action QuoteForm;
        event Action<ComponentTree> ShowIcon;
        void InsertToolbar(SessionPersistenceMode reasonEnabled);
        /// <summary>
        /// The bool parameter is optional and defaults to true when a caller omits it.
        /// </summary>
        bool SearchStore(ConditionContext reasonEnabled, Hosts previousAddress, bool dataMap = true);
        DynamicDnsMode DynamicDnsMode { get; }
        void SaveFunction(DynamicDnsMode reasonEnabled);
        void DisconnectCondition(bool reasonEnabled);
        bool FinalHopOnly { get; }
        int AdHocLoadCycles { get; }
        string OriginalTarget { get; set; }
        void CloneStream(ConditionContext reasonEnabled, Hosts previousAddress, ProgressInfo dataMap);
        void ProcessResource();
        void ReplaceNode(RegistryTree reasonEnabled, ConditionContext previousAddress, Hosts dataMap);
        void ReduceControl(ComponentTree reasonEnabled, ConditionContext previousAddress, Hosts dataMap, long categoryEnabled);
        void SearchProcess(ComponentTree reasonEnabled, ConditionContext previousAddress, Hosts dataMap);
        void SelectEmulator(long reasonEnabled);
        /// <summary>
        /// This overload selects by two longs and an int and returns a whole array.
        /// </summary>
        ComponentTree[] JoinCondition(ConditionContext reasonEnabled, Hosts previousAddress, long dataMap, long categoryEnabled, int lockCache);
        /// <summary>
        /// This overload returns an ArraySegment, so callers must read only Offset through Offset
        /// plus Count of its underlying array.
        /// </summary>
        ArraySegment<ComponentTree> JoinCondition(ConditionContext reasonEnabled, Hosts previousAddress, DateTime dataMap, DateTime categoryEnabled);
        /// <summary>
        /// Both DateTime results come back through out parameters, which every implementation must
        /// assign before returning.
        /// </summary>
        void DetachForm(ConditionContext reasonEnabled, Hosts previousAddress, out DateTime dataMap, out DateTime categoryEnabled);
        void DetachForm(ConditionContext reasonEnabled, Hosts previousAddress, PageManager dataMap);
        RegistryTree CloseOutline(ConditionContext reasonEnabled, Hosts previousAddress, long dataMap);
        System.Collections.Generic.List<RegistryTree> ResolveSolution(ConditionContext reasonEnabled, Hosts previousAddress, int dataMap);
        void DetachConfig(ConditionContext reasonEnabled, Hosts previousAddress, DateTime dataMap, DateTime categoryEnabled, int lockCache, int queryCollection);
        void DisposeWindow(Hosts reasonEnabled);
        RegistryTree CloseNode(ConditionContext reasonEnabled, Hosts previousAddress, DateTime dataMap);
        void RebuildBuilder(ConditionContext reasonEnabled, Hosts previousAddress, DateTime dataMap, DateTime categoryEnabled);
        void FreeFunction(CommentToken reasonEnabled);
        void AllocateForm(int reasonEnabled);
        void ListRegistry();
        void ClosePciture();
        bool TestXmlFile { get; }
        void AttachView(Host reasonEnabled);
        DomainResolver AggregateSampleRequests { get; }
        void LoadEmulator();
        void DetachTreeNode(ConditionContext reasonEnabled, System.Collections.Generic.List<ComponentTree> previousAddress);
        void DetachActivator(Hosts reasonEnabled);
        void PublishImage(long reasonEnabled, Seldevel.ExceptionManagement.ExceptionBundle previousAddress);
        System.Collections.Generic.List<Seldevel.ExceptionManagement.ExceptionBundle> QuoteVector();
        void DisableFunction();
        void ReplaceAssistant(long reasonEnabled);
        bool ShowToolbox { get; }
        void ProcessAspect();
        bool JoinOutline(ConditionContext reasonEnabled, DateTime previousAddress, DateTime dataMap);
    }
}
