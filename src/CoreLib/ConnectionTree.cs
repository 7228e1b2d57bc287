namespace CoreLib
{
    internal sealed class ConnectionTree
    {
        internal static nuint RegisterCommand(Seldevel.Model.ICloudConnectSessionInfo[] reasonEnabled)
        {
            return (nuint)reasonEnabled.Length;
        }
    }
}
