namespace CoreLib
{
    internal sealed class PaneOptions
    {
        internal static System.Net.IPEndPoint RegisterCommand(object reasonEnabled)
        {
            return (System.Net.IPEndPoint)reasonEnabled;
        }
    }
}
