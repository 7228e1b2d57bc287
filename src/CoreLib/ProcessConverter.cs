/*
 * Interface exposing a read-only sequence of AlertLogEntryModel entries.
 */
using Seldevel.Alerts;
using System.Collections.Generic;

namespace CoreLib
{
    public interface ProcessConverter
    {
        IEnumerable<AlertLogEntryModel> LogEntries { get; }
    }
}
