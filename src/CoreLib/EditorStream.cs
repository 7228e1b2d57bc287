namespace CoreLib
{
    internal sealed class EditorStream
    {
        internal static bool RegisterCommand(DeviceDictionary reasonEnabled, DeviceDictionary previousAddress)
        {
            return DeviceDictionary.QuoteForm(reasonEnabled, previousAddress);
        }
    }
}
