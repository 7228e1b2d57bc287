/*
 * Holds one assembly-wide static BookmarkSerializer, null until some code assigns it.
 */
namespace CoreLib
{
    internal sealed class StubLayout
    {
        internal static BookmarkSerializer reasonEnabled;
    }
}
