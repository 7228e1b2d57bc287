/*
 * Holds one assembly-wide static PageManager, null until some code assigns it.
 */
namespace CoreLib
{
    internal sealed class ResourceEditor
    {
        internal static PageManager reasonEnabled;
    }
}
