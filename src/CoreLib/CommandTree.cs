namespace CoreLib
{
    internal sealed class CommandTree
    {
        internal static bool RegisterCommand(decimal reasonEnabled, decimal previousAddress)
        {
            return reasonEnabled > previousAddress;
        }
    }
}
