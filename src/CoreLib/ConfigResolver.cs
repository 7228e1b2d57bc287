namespace CoreLib
{
    internal sealed class ConfigResolver
    {
        internal static System.Action<Seldevel.Persistence.SessionPersistenceMode> RegisterCommand(object reasonEnabled)
        {
            return (System.Action<Seldevel.Persistence.SessionPersistenceMode>)reasonEnabled;
        }
    }
}
