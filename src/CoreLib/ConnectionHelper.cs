namespace CoreLib
{
    internal sealed class ConnectionHelper
    {
        internal static Seldevel.Settings.DisplaySettingsChangedHandler RegisterCommand(object reasonEnabled)
        {
            return (Seldevel.Settings.DisplaySettingsChangedHandler)reasonEnabled;
        }
    }
}
