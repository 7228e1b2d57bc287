using System.Collections.Generic;

namespace CoreLib
{
    /// <summary>
    /// Legacy workspace as DirectoryContext imports it: its targets, then its summaries.
    /// </summary>
    public class QueueQueue
    {
        public List<TemplateTable> Targets { get; set; } = new List<TemplateTable>();

        public List<StoreQueue> Summaries { get; set; } = new List<StoreQueue>();
    }
}
