namespace CoreLib
{
    internal sealed class NetworkInfo
    {
        internal static char[] RegisterCommand(int reasonEnabled)
        {
            return new char[reasonEnabled];
        }
    }
}
