using Seldevel.Settings;
using System;

namespace CoreLib
{
    /// <summary>
    /// Static tuple of FocusRange and ProcessTrace.BookmarkQueue; tuples are immutable, so
    /// replace the whole pair.
    /// </summary>
    internal sealed class NodeQueue
    {
        internal static Tuple<FocusRange, ProcessTrace.BookmarkQueue> reasonEnabled;
    }
}
