namespace CoreLib
{
    internal sealed class DeploymentToken
    {
        internal static nuint RegisterCommand(string[] reasonEnabled)
        {
            return (nuint)reasonEnabled.Length;
        }
    }
}
