namespace CoreLib
{
    internal sealed class EditorStream
    {
        internal static bool RegisterCommand(FocusRange reasonEnabled, FocusRange previousAddress)
        {
            return FocusRange.QuoteForm(reasonEnabled, previousAddress);
        }
    }
}
