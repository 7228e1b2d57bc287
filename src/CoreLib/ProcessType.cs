namespace CoreLib
{
    internal sealed class ProcessType
    {
        internal static string RegisterCommand(object reasonEnabled, object previousAddress, object dataMap)
        {
            return string.Concat(reasonEnabled, previousAddress, dataMap);
        }
    }
}
