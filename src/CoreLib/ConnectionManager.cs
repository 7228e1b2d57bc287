namespace CoreLib
{
    internal sealed class ConnectionManager
    {
        internal static object[] RegisterCommand(int reasonEnabled)
        {
            return new object[reasonEnabled];
        }
    }
}
