namespace CoreLib
{
    internal sealed class BuilderManager
    {
        internal static Newtonsoft.Json.Linq.JObject RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as Newtonsoft.Json.Linq.JObject;
        }
    }
}
