namespace CoreLib
{
    internal sealed class ProjectQueue
    {
        internal static System.Action<System.Exception> RegisterCommand(object reasonEnabled)
        {
            return (System.Action<System.Exception>)reasonEnabled;
        }
    }
}
