/*
 * Holds one assembly-wide static BookmarkCollection, null until some code assigns it.
 */
using System.Xml.XPath;

namespace CoreLib
{
    internal sealed class PackageProvider
    {
        internal static BookmarkCollection reasonEnabled;
    }
}
