namespace CoreLib
{
    internal sealed class AssistantLoader
    {
        internal static SummaryEvent RegisterCommand(object reasonEnabled)
        {
            return (SummaryEvent)reasonEnabled;
        }
    }
}
