namespace CoreLib
{
    internal sealed class CommandResolver
    {
        internal static ToolbarToken RegisterCommand(object reasonEnabled)
        {
            return (ToolbarToken)reasonEnabled;
        }
    }
}
