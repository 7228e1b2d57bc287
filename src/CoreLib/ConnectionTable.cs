namespace CoreLib
{
    internal sealed class ConnectionTable
    {
        internal static MagnetoClientStateChanged RegisterCommand(object reasonEnabled)
        {
            return (MagnetoClientStateChanged)reasonEnabled;
        }
    }
}
