/*
 * Holds one assembly-wide static object array, null until some code assigns it.
 */
namespace CoreLib
{
    internal sealed class PathTable
    {
        internal static object[] reasonEnabled;
    }
}
