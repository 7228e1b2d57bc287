namespace CoreLib
{
    internal sealed class ComponentList
    {
        internal static PaneStack RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as PaneStack;
        }
    }
}
