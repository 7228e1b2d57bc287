namespace CoreLib
{
    internal sealed class ControlAttribute
    {
        internal static Collector RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as Collector;
        }
    }
}
