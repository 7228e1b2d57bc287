namespace CoreLib
{
    internal sealed class ConnectionResolver
    {
        internal static Seldevel.Model.SummaryProxy RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as Seldevel.Model.SummaryProxy;
        }
    }
}
