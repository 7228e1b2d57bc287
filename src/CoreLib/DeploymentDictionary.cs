namespace CoreLib
{
    internal sealed class DeploymentDictionary
    {
        internal static TreeNodeLoader RegisterCommand(object reasonEnabled)
        {
            return (TreeNodeLoader)reasonEnabled;
        }
    }
}
