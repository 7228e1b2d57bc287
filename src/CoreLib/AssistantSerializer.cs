namespace CoreLib
{
    internal sealed class AssistantSerializer
    {
        internal static MenuItemToken RegisterCommand(object reasonEnabled)
        {
            return (MenuItemToken)reasonEnabled;
        }
    }
}
