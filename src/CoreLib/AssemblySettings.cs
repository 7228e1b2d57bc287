namespace CoreLib
{
    internal sealed class AssemblySettings
    {
        internal static nuint RegisterCommand(ServerList[] reasonEnabled)
        {
            return (nuint)reasonEnabled.Length;
        }
    }
}
