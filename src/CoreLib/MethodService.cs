namespace CoreLib
{
    internal sealed class MethodService
    {
        internal static bool RegisterCommand(System.DateTime reasonEnabled, System.DateTime previousAddress)
        {
            return reasonEnabled > previousAddress;
        }
    }
}
