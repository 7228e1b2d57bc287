namespace CoreLib
{
    internal sealed class AssemblyService
    {
        internal static IconContext RegisterCommand(object reasonEnabled)
        {
            return (IconContext)reasonEnabled;
        }
    }
}
