namespace CoreLib
{
    internal sealed class ComponentManager
    {
        internal static void RegisterCommand(ref System.Nullable<float> reasonEnabled)
        {
            reasonEnabled = default(System.Nullable<float>);
        }
    }
}
