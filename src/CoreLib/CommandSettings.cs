namespace CoreLib
{
    internal sealed class CommandSettings
    {
        internal static ProcessInvoker RegisterCommand(object reasonEnabled)
        {
            return (ProcessInvoker)reasonEnabled;
        }
    }
}
