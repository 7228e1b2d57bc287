/*
 * Holds one static SqliteCommand shared by every caller in the assembly.
 */
using Microsoft.Data.Sqlite;

namespace CoreLib
{
    internal sealed class StreamTree
    {
        internal static SqliteCommand reasonEnabled;
    }
}
