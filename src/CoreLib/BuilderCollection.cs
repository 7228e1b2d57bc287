namespace CoreLib
{
    internal sealed class BuilderCollection
    {
        internal static bool RegisterCommand(FocusRange reasonEnabled, FocusRange previousAddress)
        {
            return FocusRange.ShowIcon(reasonEnabled, previousAddress);
        }
    }
}
