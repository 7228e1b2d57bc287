namespace Seldevel.Persistence
{
    using Remoting;

    /// <summary>
    /// Hub synchronisation state of a stored session. No caller reads a member of it yet.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface ISessionSyncState
    {
    }
}
