namespace CoreLib
{
    internal sealed class DatabaseScope
    {
        internal static void RegisterCommand(ref System.Threading.CancellationToken reasonEnabled)
        {
            reasonEnabled = default(System.Threading.CancellationToken);
        }
    }
}
