namespace Seldevel.Model
{
    using Remoting;

    /// <summary>
    /// Result of one probe of a trace. No caller reads a member of it through the contract.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface ITraceResult
    {
    }
}
