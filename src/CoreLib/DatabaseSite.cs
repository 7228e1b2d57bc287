namespace CoreLib
{
    internal sealed class DatabaseSite
    {
        internal static TraceHopEventHandler RegisterCommand(object reasonEnabled)
        {
            return (TraceHopEventHandler)reasonEnabled;
        }
    }
}
