namespace CoreLib
{
    internal sealed class ControlFactory
    {
        internal static Seldevel.Model.IRouteHostStat RegisterCommand(object reasonEnabled)
        {
            return (Seldevel.Model.IRouteHostStat)reasonEnabled;
        }
    }
}
