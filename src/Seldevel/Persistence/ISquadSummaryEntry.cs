namespace Seldevel.Persistence
{
    using Remoting;

    /// <summary>
    /// One host of a squad summary. The store reads and writes it as its
    /// class, so no member is read through the contract.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface ISquadSummaryEntry
    {
    }
}
