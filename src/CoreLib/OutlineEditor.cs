/*
 * Holds one static SqliteConnection shared by every caller in the assembly.
 */
using Microsoft.Data.Sqlite;

namespace CoreLib
{
    internal sealed class OutlineEditor
    {
        internal static SqliteConnection reasonEnabled;
    }
}
