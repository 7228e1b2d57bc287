namespace CoreLib
{
    internal sealed class AddinType
    {
        internal static NetworkFactory RegisterCommand(object reasonEnabled)
        {
            return (NetworkFactory)reasonEnabled;
        }
    }
}
