namespace CoreLib
{
    internal sealed class ConditionLayout
    {
        internal static void RegisterCommand(ref System.Nullable<bool> reasonEnabled)
        {
            reasonEnabled = default(System.Nullable<bool>);
        }
    }
}
