/*
 * Pairs a collector ID with a TimeSpan interval; Interval is member 1 and CollectorID is member 2.
 */
namespace Seldevel.Controller
{
    using Remoting;
    using System;

    [Contract(SemanticVersion = "0.0.1")]
    public interface ITraceIntervalChangedArgs
    {
        [Member(1)]
        TimeSpan Interval { get; set; }

        [Member(2)]
        string CollectorID { get; set; }
    }
}
