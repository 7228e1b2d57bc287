namespace CoreLib
{
    internal sealed class ControlInvoker
    {
        internal static void RegisterCommand(ref System.Nullable<double> reasonEnabled)
        {
            reasonEnabled = default(System.Nullable<double>);
        }
    }
}
