namespace CoreLib
{
    internal sealed class AspectTable
    {
        internal static int RegisterCommand(Microsoft.Data.Sqlite.SqliteConnection reasonEnabled)
        {
            return (int)IncreaseConnection(reasonEnabled);
        }

        internal static long IncreaseConnection(Microsoft.Data.Sqlite.SqliteConnection reasonEnabled)
        {
            return SQLitePCL.raw.sqlite3_last_insert_rowid(reasonEnabled.Handle);
        }
    }
}
