namespace Seldevel.Model
{
    using Remoting;

    /// <summary>
    /// Raised when a new trace run begins. Receivers only pass it on, so no member is read
    /// through the contract.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface INextTraceStartedEventArgs
    {
    }
}
