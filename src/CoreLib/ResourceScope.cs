/*
 * Holds one assembly-wide static DirectoryList, null until some code assigns it.
 */
using Seldevel.Settings;

namespace CoreLib
{
    internal sealed class ResourceScope
    {
        internal static DirectoryList reasonEnabled;
    }
}
