/*
 * Payload carrying a connection state as a bare int, at contract version 0.1.0.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(SemanticVersion = "0.1.0")]
    public interface ISentinelClientConnectionChangedArgs
    {
        [Member(1)]
        int State { get; set; }
    }
}
