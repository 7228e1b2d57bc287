namespace CoreLib
{
    internal sealed class GroupAttribute
    {
        internal static string RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as string;
        }
    }
}
