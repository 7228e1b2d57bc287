namespace Seldevel.Settings
{
    using Remoting;

    /// <summary>
    /// Settings shared by server and client: the latency levels (ms) at which a value is shown
    /// as warning or critical.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface ISharedSettings
    {
        [Member(1)]
        int LatencyLevelWarn { get; set; }

        [Member(2)]
        int LatencyLevelCritical { get; set; }
    }
}
