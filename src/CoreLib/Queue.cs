namespace CoreLib
{
    internal sealed class Queue
    {
        internal static Pane RegisterCommand(object reasonEnabled)
        {
            return (Pane)reasonEnabled;
        }
    }
}
