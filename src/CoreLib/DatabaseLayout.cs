namespace CoreLib
{
    internal sealed class DatabaseLayout
    {
        internal static System.Action RegisterCommand(object reasonEnabled)
        {
            return (System.Action)reasonEnabled;
        }
    }
}
