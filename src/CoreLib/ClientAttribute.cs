namespace CoreLib
{
    internal sealed class ClientAttribute
    {
        internal static Newtonsoft.Json.Linq.JProperty RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as Newtonsoft.Json.Linq.JProperty;
        }
    }
}
