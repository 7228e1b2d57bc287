namespace CoreLib
{
    internal sealed class CommandManager
    {
        internal static bool RegisterCommand(System.Reflection.PropertyInfo reasonEnabled, System.Reflection.PropertyInfo previousAddress)
        {
            return reasonEnabled != previousAddress;
        }
    }
}
