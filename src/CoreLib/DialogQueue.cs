namespace CoreLib
{
    internal sealed class DialogQueue
    {
        internal static System.Action<ProcessList> RegisterCommand(object reasonEnabled)
        {
            return (System.Action<ProcessList>)reasonEnabled;
        }
    }
}
