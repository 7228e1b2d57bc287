namespace CoreLib
{
    internal sealed class ReferenceSet
    {
        internal static string RegisterCommand(string[] reasonEnabled)
        {
            return string.Concat(reasonEnabled);
        }
    }
}
