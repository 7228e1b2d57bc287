namespace Seldevel.Persistence
{
    /// <summary>
    /// What happened to a stored session.
    /// </summary>
    public enum SessionPersistenceUpdateType
    {
        NewSessionPersisted,
        SessionDeleted
    }
}
