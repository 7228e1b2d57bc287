namespace Seldevel.Persistence
{
    using Remoting;

    /// <summary>
    /// Sent with SessionPersistenceUpdated: which session was persisted or deleted.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface ISessionPersistenceUpdateArgs
    {
        [Member(1)]
        SessionPersistenceUpdateType UpdateType { get; set; }

        [Member(2)]
        string SessionID { get; set; }
    }
}
