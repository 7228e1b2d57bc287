namespace CoreLib
{
    internal sealed class DatabaseSite
    {
        internal static StubOptions RegisterCommand(object reasonEnabled)
        {
            return (StubOptions)reasonEnabled;
        }
    }
}
