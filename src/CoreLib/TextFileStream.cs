namespace CoreLib
{
    internal sealed class TextFileStream
    {
        internal static float RegisterCommand(decimal reasonEnabled)
        {
            return (float)reasonEnabled;
        }
    }
}
