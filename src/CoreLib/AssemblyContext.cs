namespace CoreLib
{
    internal sealed class AssemblyContext
    {
        internal static ushort[] RegisterCommand(int reasonEnabled)
        {
            return new ushort[reasonEnabled];
        }
    }
}
