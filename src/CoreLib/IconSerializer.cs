namespace CoreLib
{
    internal sealed class IconSerializer
    {
        internal static string RegisterCommand(object reasonEnabled, object previousAddress)
        {
            return string.Concat(reasonEnabled, previousAddress);
        }
    }
}
