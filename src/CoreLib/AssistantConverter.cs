namespace CoreLib
{
    internal sealed class AssistantConverter
    {
        internal static ComponentTree[] RegisterCommand(int reasonEnabled)
        {
            return new ComponentTree[reasonEnabled];
        }
    }
}
