/*
 * Pairs a collector ID with its session ID; IPingServer.GetCollectorSessionData returns an array
 * of these.
 */
namespace Seldevel.Controller
{
    using Remoting;
    using System;

    [Contract(SemanticVersion = "0.0.1")]
    public interface ICollectorSessionData
    {
        [Member(1)]
        string CollectorID { get; set; }
        [Member(2)]
        String SessionID { get; set; }
    }
}
