namespace CoreLib
{
    internal sealed class CommandToken
    {
        internal static HostNameChangedEventHandler RegisterCommand(object reasonEnabled)
        {
            return (HostNameChangedEventHandler)reasonEnabled;
        }
    }
}
