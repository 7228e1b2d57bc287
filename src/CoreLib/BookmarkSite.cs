namespace CoreLib
{
    internal sealed class BookmarkSite
    {
        internal static TraceIntervalChangedEventHandler RegisterCommand(object reasonEnabled)
        {
            return (TraceIntervalChangedEventHandler)reasonEnabled;
        }
    }
}
