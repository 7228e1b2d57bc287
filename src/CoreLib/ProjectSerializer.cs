/*
 * Holds one assembly-wide static ServerToken, null until some code assigns it.
 */
namespace CoreLib
{
    internal sealed class ProjectSerializer
    {
        internal static ServerToken reasonEnabled;
    }
}
