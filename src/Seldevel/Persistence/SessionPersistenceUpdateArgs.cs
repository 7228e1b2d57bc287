using Remoting;

namespace Seldevel.Persistence
{
    /// <summary>
    /// Passed by value, so each listener gets its own copy.
    /// </summary>
    [ConstructClass(ConstructType.MarshalByValue)]
    public class SessionPersistenceUpdateArgs : ISessionPersistenceUpdateArgs
    {
        public SessionPersistenceUpdateArgs()
        {
        }

        public SessionPersistenceUpdateType UpdateType { get; set; }
        public string SessionID { get; set; }
    }
}
