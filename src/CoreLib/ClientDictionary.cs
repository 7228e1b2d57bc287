namespace CoreLib
{
    internal sealed class ClientDictionary
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(ClientDictionaryAttribute).TypeHandle;
        }
    }
}
