namespace CoreLib
{
    internal sealed class DeploymentSet
    {
        internal static System.Diagnostics.StackTrace[] RegisterCommand(int reasonEnabled)
        {
            return new System.Diagnostics.StackTrace[reasonEnabled];
        }
    }
}
