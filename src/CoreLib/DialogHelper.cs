namespace CoreLib
{
    internal sealed class DialogHelper
    {
        internal static bool RegisterCommand(Seldevel.ScriptedDOMPage.ControlElementSize reasonEnabled, Seldevel.ScriptedDOMPage.ControlElementSize previousAddress)
        {
            return reasonEnabled == previousAddress;
        }
    }
}
