namespace CoreLib
{
    internal sealed class DirectoryQueue
    {
        internal static BookmarkSerializer RegisterCommand(object reasonEnabled)
        {
            return (BookmarkSerializer)reasonEnabled;
        }
    }
}
