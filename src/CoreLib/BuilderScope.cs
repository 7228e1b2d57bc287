namespace CoreLib
{
    internal sealed class BuilderScope
    {
        internal static Seldevel.Settings.SettingAttribute RegisterCommand(object reasonEnabled)
        {
            return (Seldevel.Settings.SettingAttribute)reasonEnabled;
        }
    }
}
