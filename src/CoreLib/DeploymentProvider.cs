namespace CoreLib
{
    internal sealed class DeploymentProvider
    {
        internal static bool RegisterCommand(System.Reflection.MethodBase reasonEnabled, System.Reflection.MethodBase previousAddress)
        {
            return reasonEnabled == previousAddress;
        }
    }
}
