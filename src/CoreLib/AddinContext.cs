namespace CoreLib
{
    internal sealed class AddinContext
    {
        internal static Collector RegisterCommand(object reasonEnabled)
        {
            return (Collector)reasonEnabled;
        }
    }
}
