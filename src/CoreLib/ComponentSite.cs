namespace CoreLib
{
    internal sealed class ComponentSite
    {
        internal static Newtonsoft.Json.JsonConverter[] RegisterCommand(int reasonEnabled)
        {
            return new Newtonsoft.Json.JsonConverter[reasonEnabled];
        }
    }
}
