namespace Seldevel.Persistence
{
    using Remoting;

    /// <summary>
    /// What happened to a stored session.
    /// </summary>
    public enum SessionPersistenceUpdateType
    {
        NewSessionPersisted,
        SessionDeleted
    }

    /// <summary>
    /// A stored session was written for the first time or deleted.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface ISessionPersistenceUpdateArgs
    {
        [Member(1)]
        string SessionID { get; set; }

        [Member(2)]
        SessionPersistenceUpdateType UpdateType { get; set; }
    }

    [ConstructClass(ConstructType.DataContract)]
    public class SessionPersistenceUpdateArgs : ISessionPersistenceUpdateArgs
    {
        public SessionPersistenceUpdateArgs() { }

        public string SessionID { get; set; }

        public SessionPersistenceUpdateType UpdateType { get; set; }
    }
}
