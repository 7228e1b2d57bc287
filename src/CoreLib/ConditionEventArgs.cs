namespace CoreLib
{
    internal sealed class ConditionEventArgs
    {
        internal static System.Net.IPAddress[] RegisterCommand(int reasonEnabled)
        {
            return new System.Net.IPAddress[reasonEnabled];
        }
    }
}
