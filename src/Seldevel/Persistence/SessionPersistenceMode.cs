namespace Seldevel.Persistence
{
    public enum SessionPersistenceMode
    {
        AdHoc,
        PersistLocally,
        PersistAndShare
    }
}
