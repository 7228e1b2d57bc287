namespace CoreLib
{
    internal sealed class AddinLoader
    {
        internal static Newtonsoft.Json.Linq.JObject RegisterCommand(object reasonEnabled)
        {
            return (Newtonsoft.Json.Linq.JObject)reasonEnabled;
        }
    }
}
