using System.Collections.Generic;

namespace CoreLib
{
    /// <summary>
    /// Legacy summary: its caption, AllTargets 1 for the summary of all targets, the targets it
    /// lists (matched to imported targets by TargetID) and its time graphs (by HostID).
    /// </summary>
    public class StoreQueue
    {
        public string SummaryCaption { get; set; }

        public int AllTargets { get; set; }

        public List<DiskScope> Targets { get; set; } = new List<DiskScope>();

        public List<DockingPaneDesigner> TimeGraphs { get; set; } = new List<DockingPaneDesigner>();
    }
}
