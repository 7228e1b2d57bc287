namespace CoreLib
{
    internal sealed class ComponentDesigner
    {
        internal static RegistryTree reasonEnabled;
    }
}
