namespace CoreLib
{
    internal sealed class FileInvoker
    {
        internal static decimal RegisterCommand(decimal reasonEnabled, decimal previousAddress)
        {
            return reasonEnabled / previousAddress;
        }
    }
}
