using SQLitePCL;

namespace CoreLib
{
    internal sealed class FunctionTable
    {
        internal static ISQLite3Provider reasonEnabled;
    }
}
