using Seldevel.Settings;
using System;

namespace CoreLib
{
    /// <summary>
    /// Static tuple of DeviceDictionary and ProcessList.BookmarkQueue; tuples are immutable, so
    /// replace the whole pair.
    /// </summary>
    internal sealed class NodeQueue
    {
        internal static Tuple<DeviceDictionary, ProcessList.BookmarkQueue> reasonEnabled;
    }
}
