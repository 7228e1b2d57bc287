namespace CoreLib
{
    internal sealed class ConfigSerializer
    {
        internal static ServerTable RegisterCommand(object reasonEnabled)
        {
            return (ServerTable)reasonEnabled;
        }
    }
}
