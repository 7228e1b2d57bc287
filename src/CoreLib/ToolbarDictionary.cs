namespace CoreLib
{
    internal sealed class ToolbarDictionary
    {
        internal static System.IO.IOException RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as System.IO.IOException;
        }
    }
}
