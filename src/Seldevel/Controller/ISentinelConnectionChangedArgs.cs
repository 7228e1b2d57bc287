/*
 * Payload with one flag telling whether the Sentinel connection is up.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(SemanticVersion = "0.1.0")]
    public interface ISentinelConnectionChangedArgs
    {
        [Member(1)]
        bool Connected { get; set; }
    }
}
