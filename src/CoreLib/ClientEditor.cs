namespace CoreLib
{
    internal sealed class ClientEditor
    {
        internal static System.ObjectDisposedException RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as System.ObjectDisposedException;
        }
    }
}
