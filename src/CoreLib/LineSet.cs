namespace CoreLib
{
    internal sealed class LineSet
    {
        internal static Microsoft.Data.Sqlite.SqliteException RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as Microsoft.Data.Sqlite.SqliteException;
        }
    }
}
