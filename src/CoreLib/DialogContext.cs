namespace CoreLib
{
    internal sealed class DialogContext
    {
        internal static QueueLayout RegisterCommand(object reasonEnabled)
        {
            return (QueueLayout)reasonEnabled;
        }
    }
}
