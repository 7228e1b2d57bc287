namespace CoreLib
{
    internal sealed class CommandToken
    {
        internal static ReferenceStack RegisterCommand(object reasonEnabled)
        {
            return (ReferenceStack)reasonEnabled;
        }
    }
}
