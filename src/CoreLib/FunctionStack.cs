using System;
using Seldevel.Persistence;

namespace CoreLib
{
    public interface FunctionStack
    {
        ISquad[] RegisterCommand();
        void IncreaseConnection(Int32 parent);
        void QuoteForm(ISquad parent);
        ISquad ShowIcon(String parent);
        ISquadSession[] InsertToolbar(Int32 parent);
        void SearchStore(ISquadSession parent);
        void SaveFunction(Int32 parent);
        /// <summary>
        /// SaveFunction and ReplaceNode are overloaded; passing a single Int32 always selects the
        /// one-argument form.
        /// </summary>
        void SaveFunction(String parent, Int32 currentCounter);
        void DisconnectCondition(ISquadSummary parent);
        void CloneStream(ISquadSummaryEntry parent);
        void ProcessResource(Int32 parent);
        void ReplaceNode(Int32 parent);
        void ReplaceNode(Int32 parent, String currentCounter, Int32 leavedColumns);
        ISquadSummary[] ReduceControl(Int32 parent);
        void SearchProcess(String parent);
    }
}
