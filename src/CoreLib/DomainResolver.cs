using System;
using System.Collections.Generic;
using Seldevel.Controller;

namespace CoreLib
{
    public interface DomainResolver
    {
        MenuResolver IncreaseConnection(Int64 parent);
        void QuoteForm(Int64 parent, DateTime currentCounter, TimeSpan leavedColumns, IEnumerable<OutlineConverter> leavedRows, IEnumerable<Int32> leavedSheets, IEnumerable<RegistryTree> logCurrentHostOption);
        ActivityScope ShowIcon(Int64 parent, TimeSpan currentCounter);
        ActivityScope InsertToolbar(Int64 parent, TimeSpan currentCounter);
        void SearchStore(Int64 parent);
        Boolean SaveFunction(String parent, Int32 currentCounter);
        /// <summary>
        /// leavedRows and leavedSheets must be assigned by every implementation before it returns.
        /// </summary>
        List<Int32> DisconnectCondition(PackageService parent, DateTime currentCounter, DateTime leavedColumns, out Int32 leavedRows, out Int64 leavedSheets);
        EmulatorSite CloneStream(IEnumerable<ComponentTree> parent, FileSite currentCounter, DateTime leavedColumns);
        void ProcessResource(String parent, DateTime currentCounter, TimeSpan leavedColumns, ConditionContext leavedRows, Hosts leavedSheets, Func<CollectorStatus> logCurrentHostOption);
        ActivityScope ReplaceNode
        {
            get;
            set;
        }

    }
}
