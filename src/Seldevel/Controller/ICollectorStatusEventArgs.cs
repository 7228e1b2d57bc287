/*
 * Status change payload with the collector ID, the CollectorAction taken, the resulting
 * CollectorStatus and a flag marking the first start.
 */
namespace Seldevel.Controller
{
    using Remoting;
    using System;

    // Contracts are here for breakdown options
    [Contract(SemanticVersion = "0.0.1")]
    public interface ICollectorStatusEventArgs
    {
        [Member(1)]
        string CollectorID { get; set; }

        [Member(2)]
        CollectorAction Action { get; set; }

        [Member(3)]
        CollectorStatus NewStatus { get; set; }

        [Member(4)]
        bool FirstTimeStarted { get; set; }
    }
}
