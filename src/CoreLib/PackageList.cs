/*
 * Holds one assembly-wide static DirectoryHelper, null until some code assigns it.
 */
namespace CoreLib
{
    internal sealed class PackageList
    {
        internal static DirectoryHelper reasonEnabled;
    }
}
