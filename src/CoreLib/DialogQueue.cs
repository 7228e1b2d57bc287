namespace CoreLib
{
    internal sealed class DialogQueue
    {
        internal static System.Action<ProcessTrace> RegisterCommand(object reasonEnabled)
        {
            return (System.Action<ProcessTrace>)reasonEnabled;
        }
    }
}
