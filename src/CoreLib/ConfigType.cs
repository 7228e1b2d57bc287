namespace CoreLib
{
    internal sealed class ConfigType
    {
        internal static short[] RegisterCommand(int reasonEnabled)
        {
            return new short[reasonEnabled];
        }
    }
}
