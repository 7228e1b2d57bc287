namespace CoreLib
{
    internal sealed class FileEditor
    {
        internal static bool RegisterCommand(decimal reasonEnabled, decimal previousAddress)
        {
            return reasonEnabled <= previousAddress;
        }
    }
}
