namespace CoreLib
{
    internal sealed class ComponentService
    {
        internal static Host[] RegisterCommand(int reasonEnabled)
        {
            return new Host[reasonEnabled];
        }
    }
}
