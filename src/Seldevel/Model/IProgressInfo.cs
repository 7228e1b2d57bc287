namespace Seldevel.Model
{
    using Remoting;
    using CoreLib;

    /// <summary>
    /// Progress of one long operation (an import or an aggregation), found on the server by
    /// LoaderID. Cancel asks the operation to stop.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface IProgressInfo
    {
        event AssistantType ProgressChanged;

        [Member(1)]
        string LoaderID { get; }

        void Cancel();
    }
}
