namespace CoreLib
{
    internal sealed class BuilderToken
    {
        internal static Seldevel.Persistence.ISessionSnapshot[] RegisterCommand(int reasonEnabled)
        {
            return new Seldevel.Persistence.ISessionSnapshot[reasonEnabled];
        }
    }
}
