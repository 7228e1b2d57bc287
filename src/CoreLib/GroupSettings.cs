using System;
using System.Threading;
using Seldevel.Common;

namespace CoreLib
{
    public interface GroupSettings : IDisposable
    {
        void RegisterCommand(String parent, DateTimeRange currentCounter);
        String IncreaseConnection(String parent);
        void QuoteForm(Int64 parent);
        void ShowIcon(Boolean parent);
        void InsertToolbar(out DateTime parent, Int64 currentCounter, String leavedColumns);
        /// <summary>
        /// Both out DateTime values must be assigned even when the method returns false.
        /// </summary>
        Boolean SearchStore(out DateTime parent, out DateTime currentCounter, String leavedColumns, Int64 leavedRows);
        RegistryTree SaveFunction(ConditionContext parent, Int64 currentCounter, DateTime leavedColumns, out Int32 leavedRows);
        Int64 DisconnectCondition(String parent, Int64 currentCounter);
        /// <summary>
        /// Both flags default to false when left out, and those defaults are fixed into each caller
        /// at compile time.
        /// </summary>
        void CloneStream(String parent, Boolean currentCounter = false, Boolean leavedColumns = false);
        void ProcessResource(CancellationToken parent);
    }
}
