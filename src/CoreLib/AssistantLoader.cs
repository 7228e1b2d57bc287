namespace CoreLib
{
    internal sealed class AssistantLoader
    {
        internal static ActivityStream RegisterCommand(object reasonEnabled)
        {
            return (ActivityStream)reasonEnabled;
        }
    }
}
