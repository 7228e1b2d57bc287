namespace CoreLib
{
    internal sealed class ControlToken
    {
        internal static System.Net.HttpWebRequest RegisterCommand(object reasonEnabled)
        {
            return (System.Net.HttpWebRequest)reasonEnabled;
        }
    }
}
