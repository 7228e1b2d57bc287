namespace Seldevel.Model
{
    using Remoting;

    [Contract(SemanticVersion = "0.0.1")]
    public interface IProgressChangedEventArgs
    {
        [Member(1)]
        float ProgressPercent { get; set; }

        [Member(2)]
        string StatusMessage { get; set; }
    }
}
