/*
 * Holds one assembly-wide static string, null until some code assigns it.
 */
namespace CoreLib
{
    internal sealed class WindowLoader
    {
        internal static string reasonEnabled;
    }
}
