namespace CoreLib
{
    internal sealed class ConditionInvoker
    {
        internal static nuint RegisterCommand(bool[] reasonEnabled)
        {
            return (nuint)reasonEnabled.Length;
        }
    }
}
