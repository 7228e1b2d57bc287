/*
 * Holds one assembly-wide static BitmapSet, null until some code assigns it.
 */
using AngleSharp.Dom;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
    internal sealed class NodeStack
    {
        internal static BitmapSet reasonEnabled;
    }
}
