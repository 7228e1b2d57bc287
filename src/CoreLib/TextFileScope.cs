namespace CoreLib
{
    internal sealed class TextFileScope
    {
        internal static Seldevel.Share.ShareEntry RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as Seldevel.Share.ShareEntry;
        }
    }
}
