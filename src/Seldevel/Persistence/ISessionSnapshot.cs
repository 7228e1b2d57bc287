namespace Seldevel.Persistence
{
    using Remoting;

    /// <summary>
    /// A stored session as listed by the session store. State is filled in by the server when
    /// the list is built, from the running collectors.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface ISessionSnapshot
    {
        [Member(1)]
        string SessionID { get; set; }

        [Member(2)]
        SessionPersistenceMode PersistenceMode { get; set; }

        [Member(3)]
        long HubSessionID { get; set; }

        [Member(4)]
        SessionState State { get; set; }
    }
}
