namespace CoreLib
{
    internal sealed class AddinSite
    {
        internal static AspectLayout RegisterCommand(object reasonEnabled)
        {
            return (AspectLayout)reasonEnabled;
        }
    }
}
