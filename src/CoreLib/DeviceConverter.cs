namespace CoreLib
{
    internal sealed class DeviceConverter
    {
        internal static void RegisterCommand(ref NGraphics.Size reasonEnabled)
        {
            reasonEnabled = default(NGraphics.Size);
        }
    }
}
