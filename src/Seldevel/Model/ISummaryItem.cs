namespace Seldevel.Model
{
    using Remoting;

    /// <summary>
    /// One host of a summary, named by its collector and host IDs.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface ISummaryItem
    {
        [Member(1)]
        string CollectorID { get; set; }

        [Member(2)]
        int HostID { get; set; }
    }
}
