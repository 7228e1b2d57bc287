namespace CoreLib
{
    internal sealed class StreamInfo
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(Seldevel.Common.RemoteHelper).TypeHandle;
        }
    }
}
