namespace CoreLib
{
    internal sealed class DatabaseDictionary
    {
        internal static bool RegisterCommand(System.DateTimeOffset reasonEnabled, System.DateTimeOffset previousAddress)
        {
            return reasonEnabled < previousAddress;
        }
    }
}
