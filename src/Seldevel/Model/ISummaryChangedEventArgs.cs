namespace Seldevel.Model
{
    using Remoting;

    [Contract(SemanticVersion = "0.0.1")]
    public interface ISummaryChangedEventArgs
    {
        [Member(1)]
        SummaryChangeType ChangeType { get; set; }

        [Member(2)]
        int HostID { get; set; }

        [Member(3)]
        string CollectorID { get; set; }
    }
}
