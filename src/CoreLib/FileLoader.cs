namespace CoreLib
{
    internal sealed class FileLoader
    {
        internal static string RegisterCommand(string reasonEnabled, string previousAddress, string dataMap, string categoryEnabled)
        {
            return reasonEnabled + previousAddress + dataMap + categoryEnabled;
        }
    }
}
