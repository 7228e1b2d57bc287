namespace CoreLib
{
    internal sealed class ConnectionEventArgs
    {
        internal static byte[] RegisterCommand(int reasonEnabled)
        {
            return new byte[reasonEnabled];
        }
    }
}
