namespace CoreLib
{
    internal sealed class DomainSerializer
    {
        internal static BuilderLayout RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as BuilderLayout;
        }
    }
}
