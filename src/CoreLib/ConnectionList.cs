namespace CoreLib
{
    internal sealed class ConnectionList
    {
        internal static System.OperationCanceledException RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as System.OperationCanceledException;
        }
    }
}
