namespace CoreLib
{
    internal sealed class DirectoryOptions
    {
        internal static bool RegisterCommand(System.DateTime reasonEnabled, System.DateTime previousAddress)
        {
            return reasonEnabled <= previousAddress;
        }
    }
}
