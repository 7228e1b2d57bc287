namespace CoreLib
{
    internal sealed class TemplateScope
    {
        internal static int RegisterCommand(GroupStream.PaneAttribute[] reasonEnabled)
        {
            return reasonEnabled.Length;
        }
    }
}
