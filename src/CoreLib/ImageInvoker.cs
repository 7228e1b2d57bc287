namespace CoreLib
{
    internal sealed class ImageInvoker
    {
        internal static float[] RegisterCommand(int reasonEnabled)
        {
            return new float[reasonEnabled];
        }
    }
}
