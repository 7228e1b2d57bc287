namespace CoreLib
{
    internal sealed class DialogEditor
    {
        internal static bool RegisterCommand(System.TimeSpan reasonEnabled, System.TimeSpan previousAddress)
        {
            return reasonEnabled <= previousAddress;
        }
    }
}
