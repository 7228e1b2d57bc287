using Microsoft.Data.Sqlite;

namespace CoreLib
{
    internal sealed class ConfigStream
    {
        internal static SqliteTransaction reasonEnabled;
    }
}
