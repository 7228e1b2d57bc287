/*
 * Holds one assembly-wide static PaneProvider, null until some code assigns it.
 */
namespace CoreLib
{
    internal sealed class NetworkSettings
    {
        internal static PaneProvider reasonEnabled;
    }
}
