namespace CoreLib
{
    internal sealed class SolutionInfo
    {
        internal static System.DateTime RegisterCommand(System.DateTime reasonEnabled, System.TimeSpan previousAddress)
        {
            return reasonEnabled + previousAddress;
        }
    }
}
