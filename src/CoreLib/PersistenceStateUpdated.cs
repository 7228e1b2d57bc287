/*
 * Defines a void callback that takes one ISessionPersistenceUpdateArgs argument.
 */
using Seldevel.Persistence;

namespace CoreLib
{
    public delegate void PersistenceStateUpdated(ISessionPersistenceUpdateArgs args);
}
