/*
 * Contract holding one flag that reports whether aggregation has started.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(SemanticVersion = "0.0.1")]
    public interface IAggregationProcessState
    {
        [Member(1)]
        bool Started { get; set; }
    }
}
