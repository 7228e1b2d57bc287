namespace CoreLib
{
    internal sealed class ComponentService
    {
        internal static FileSite[] RegisterCommand(int reasonEnabled)
        {
            return new FileSite[reasonEnabled];
        }
    }
}
