/*
 * Holds one assembly-wide static IProgressInfo, null until some code assigns it.
 */
using Seldevel.Model;
using Seldevel.Licensing;

namespace CoreLib
{
    internal sealed class ProjectList
    {
        internal static IProgressInfo reasonEnabled;
    }
}
