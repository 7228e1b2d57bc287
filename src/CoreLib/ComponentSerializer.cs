namespace CoreLib
{
    internal sealed class ComponentSerializer
    {
        internal static double[] RegisterCommand(int reasonEnabled)
        {
            return new double[reasonEnabled];
        }
    }
}
