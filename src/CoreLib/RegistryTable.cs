namespace CoreLib
{
    internal sealed class RegistryTable
    {
        internal static void RegisterCommand(ref System.DateTime reasonEnabled)
        {
            reasonEnabled = default(System.DateTime);
        }
    }
}
