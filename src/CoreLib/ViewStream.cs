/*
 * Holds one assembly-wide static HostEvents value shared by every caller.
 */
using Microsoft.Data.Sqlite;
using Utils;

namespace CoreLib
{
    internal sealed class ViewStream
    {
        internal static HostEvents reasonEnabled;
    }
}
