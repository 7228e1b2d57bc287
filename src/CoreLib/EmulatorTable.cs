namespace CoreLib
{
    internal sealed class EmulatorTable
    {
        internal static System.DateTime RegisterCommand(System.DateTime reasonEnabled, System.TimeSpan previousAddress)
        {
            return reasonEnabled - previousAddress;
        }
    }
}
