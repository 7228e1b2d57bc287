/*
 * Holds one assembly-wide static string array, null until some code assigns it.
 */
namespace CoreLib
{
    internal sealed class ProjectTree
    {
        internal static string[] reasonEnabled;
    }
}
