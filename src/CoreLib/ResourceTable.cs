namespace CoreLib
{
    internal sealed class ResourceTable
    {
        internal static bool RegisterCommand(System.DateTime reasonEnabled, System.DateTime previousAddress)
        {
            return reasonEnabled < previousAddress;
        }
    }
}
