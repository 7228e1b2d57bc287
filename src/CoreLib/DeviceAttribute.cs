namespace CoreLib
{
    internal sealed class DeviceAttribute
    {
        internal static void RegisterCommand(ref System.Runtime.CompilerServices.ConfiguredTaskAwaitable<Seldevel.Model.IHostStatDef[]>.ConfiguredTaskAwaiter reasonEnabled)
        {
            reasonEnabled = default(System.Runtime.CompilerServices.ConfiguredTaskAwaitable<Seldevel.Model.IHostStatDef[]>.ConfiguredTaskAwaiter);
        }
    }
}
