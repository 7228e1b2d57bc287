namespace CoreLib
{
    internal sealed class ControlProvider
    {
        internal static System.Action<string, byte[]> RegisterCommand(object reasonEnabled)
        {
            return (System.Action<string, byte[]>)reasonEnabled;
        }
    }
}
