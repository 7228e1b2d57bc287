namespace CoreLib
{
    internal sealed class DatabaseStack
    {
        internal static ClientAlertActionTestedHandler RegisterCommand(object reasonEnabled)
        {
            return (ClientAlertActionTestedHandler)reasonEnabled;
        }
    }
}
