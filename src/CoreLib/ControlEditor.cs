namespace CoreLib
{
    internal sealed class ControlEditor
    {
        internal static nuint RegisterCommand(System.Exception[] reasonEnabled)
        {
            return (nuint)reasonEnabled.Length;
        }
    }
}
