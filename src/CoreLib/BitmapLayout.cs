namespace CoreLib
{
    internal sealed class BitmapLayout
    {
        internal static void RegisterCommand(ref PathInfo reasonEnabled)
        {
            reasonEnabled = default(PathInfo);
        }
    }
}
