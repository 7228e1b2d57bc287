namespace CoreLib
{
    internal sealed class AspectEventArgs
    {
        internal static System.Action<DomainSet[]> RegisterCommand(object reasonEnabled)
        {
            return (System.Action<DomainSet[]>)reasonEnabled;
        }
    }
}
