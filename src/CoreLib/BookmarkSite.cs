namespace CoreLib
{
    internal sealed class BookmarkSite
    {
        internal static TreeNodeAttribute RegisterCommand(object reasonEnabled)
        {
            return (TreeNodeAttribute)reasonEnabled;
        }
    }
}
