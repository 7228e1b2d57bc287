namespace CoreLib
{
    internal sealed class GroupManager
    {
        internal static string RegisterCommand(string reasonEnabled, string previousAddress, string dataMap)
        {
            return reasonEnabled + previousAddress + dataMap;
        }
    }
}
