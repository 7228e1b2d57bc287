namespace CoreLib
{
    internal sealed class AddinType
    {
        internal static CloudConnectExceptionEventHandler RegisterCommand(object reasonEnabled)
        {
            return (CloudConnectExceptionEventHandler)reasonEnabled;
        }
    }
}
