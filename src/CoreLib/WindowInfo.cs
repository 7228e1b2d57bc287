/*
 * Holds one assembly-wide static Squad value shared by every caller.
 */
using Seldevel.Persistence;

namespace CoreLib
{
    internal sealed class WindowInfo
    {
        internal static Squad reasonEnabled;
    }
}
