namespace CoreLib
{
    internal sealed class AspectList
    {
        internal static nuint RegisterCommand(System.Diagnostics.StackTrace[] reasonEnabled)
        {
            return (nuint)reasonEnabled.Length;
        }
    }
}
