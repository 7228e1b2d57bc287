namespace CoreLib
{
    internal sealed class BuilderCollection
    {
        internal static bool RegisterCommand(DeviceDictionary reasonEnabled, DeviceDictionary previousAddress)
        {
            return DeviceDictionary.ShowIcon(reasonEnabled, previousAddress);
        }
    }
}
