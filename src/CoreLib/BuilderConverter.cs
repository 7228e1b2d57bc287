namespace CoreLib
{
    internal sealed class BuilderConverter
    {
        internal static nuint RegisterCommand(byte[] reasonEnabled)
        {
            return (nuint)reasonEnabled.Length;
        }
    }
}
