namespace CoreLib
{
    internal sealed class BookmarkContext
    {
        internal static System.Action<long> RegisterCommand(object reasonEnabled)
        {
            return (System.Action<long>)reasonEnabled;
        }
    }
}
