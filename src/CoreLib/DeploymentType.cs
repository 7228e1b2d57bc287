namespace CoreLib
{
    internal sealed class DeploymentType
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(System.Text.RegularExpressions.Regex).TypeHandle;
        }
    }
}
