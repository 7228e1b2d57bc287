/*
 * Holds one assembly-wide static AngleSharp Event, null until some code assigns it.
 */
using AngleSharp.Html;
using AngleSharp.Dom.Events;

namespace CoreLib
{
    internal sealed class TreeNodeConverter
    {
        internal static Event reasonEnabled;
    }
}
