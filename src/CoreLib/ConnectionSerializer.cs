namespace CoreLib
{
    internal sealed class ConnectionSerializer
    {
        internal static bool RegisterCommand(Seldevel.ScriptedDOMPage.ControlElementPosition reasonEnabled, Seldevel.ScriptedDOMPage.ControlElementPosition previousAddress)
        {
            return reasonEnabled == previousAddress;
        }
    }
}
