namespace CoreLib
{
    internal sealed class TextFileInfo
    {
        internal static Newtonsoft.Json.Linq.JToken RegisterCommand(string reasonEnabled)
        {
            return reasonEnabled;
        }
    }
}
