namespace CoreLib
{
    internal sealed class AssistantEventArgs
    {
        internal static nuint RegisterCommand(Seldevel.Model.IHost[] reasonEnabled)
        {
            return (nuint)reasonEnabled.Length;
        }
    }
}
