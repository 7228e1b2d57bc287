namespace CoreLib
{
    internal sealed class ControlTable
    {
        internal static nuint RegisterCommand(float[] reasonEnabled)
        {
            return (nuint)reasonEnabled.Length;
        }
    }
}
