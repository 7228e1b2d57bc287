/*
 * Disposable interface whose methods mostly take a string and return Seldevel.Persistence session
 * snapshots, sync states, strings or counts; it also raises an Exception event and exposes
 * PluginManager and FunctionStack members.
 */
using System;

namespace CoreLib
{
    public interface NetworkType : IDisposable
    {
        event Action<Exception> RegisterCommand;
        PluginManager AlertConfigStorage { get; }
        FunctionStack SquadStorage { get; }
        string IncreaseConnection(string reasonEnabled);
        byte[] QuoteForm();
        Seldevel.Persistence.ISessionSnapshot[] ShowIcon(string reasonEnabled);
        Seldevel.Persistence.ISessionSyncState[] InsertToolbar(string reasonEnabled);
        (long, string) SearchStore(string reasonEnabled);
        Seldevel.Persistence.ISessionSnapshot[] SaveFunction();
        ContextScope DisconnectCondition(string reasonEnabled);
        string[] CloneStream();
        bool ProcessResource();
        void ReplaceNode(string reasonEnabled);
        long ReduceControl(string reasonEnabled);
        /// <summary>
        /// Both DateTime results come back through out parameters, which every implementation must
        /// assign before it returns.
        /// </summary>
        void SearchProcess(out DateTime reasonEnabled, out DateTime previousAddress, string dataMap);
        void SelectEmulator(string reasonEnabled);
        Seldevel.Persistence.ISessionSnapshot JoinCondition(string reasonEnabled);
    }
}
