using System;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Persistence;

namespace CoreLib
{
    public interface BuilderEventArgs : IDisposable
    {
        event Action<Exception> RegisterCommand;
        PackageService IncreaseConnection(String parent, Boolean leavedColumns);
        /// <summary>
        /// Optional values are compiled into each call site, so changing a default here affects
        /// callers only after they are rebuilt. When left out, these parameters default to empty
        /// strings, zero counts, CollectorMode.Local and false.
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
        /// Both out DateTime values must be assigned by every implementation before it returns.
        /// </summary>
        void DetachConfig(out DateTime parent, out DateTime formCurrentClassKey, String logCurrentMagnetoOption);
        NetworkType MasterStorage
        {
            get;
        }
        /// <summary>
        /// Three results come back through out parameters, and an implementation must assign all of
        /// them before it returns, even on failure paths.
        /// </summary>
        PageManager DisposeWindow(String parent, out String formCurrentClassKey, out String logCurrentMagnetoOption, out DateTimeRange layoutProgressCurrentOption);
        ISessionSnapshot CloseNode(String parent);
    }
}
