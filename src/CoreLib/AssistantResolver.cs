namespace CoreLib
{
    internal sealed class AssistantResolver
    {
        internal static long[] RegisterCommand(int reasonEnabled)
        {
            return new long[reasonEnabled];
        }
    }
}
