namespace CoreLib
{
    internal sealed class EditorHelper
    {
        internal static decimal RegisterCommand(short reasonEnabled)
        {
            return reasonEnabled;
        }
    }
}
