namespace CoreLib
{
    internal sealed class ConfigService
    {
        internal static Seldevel.Alerts.AlertSystem RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as Seldevel.Alerts.AlertSystem;
        }
    }
}
