namespace CoreLib
{
    internal sealed class SolutionStream
    {
        internal static int RegisterCommand(Seldevel.Controller.ICollector[] reasonEnabled)
        {
            return reasonEnabled.Length;
        }
    }
}
