namespace CoreLib
{
    internal sealed class ContextSerializer
    {
        internal static nuint RegisterCommand(Seldevel.ExceptionManagement.ExceptionBundle[] reasonEnabled)
        {
            return (nuint)reasonEnabled.Length;
        }
    }
}
