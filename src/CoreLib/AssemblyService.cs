namespace CoreLib
{
    internal sealed class AssemblyService
    {
        internal static MagnetoClientConnectionChanged RegisterCommand(object reasonEnabled)
        {
            return (MagnetoClientConnectionChanged)reasonEnabled;
        }
    }
}
