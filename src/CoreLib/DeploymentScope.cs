namespace CoreLib
{
    internal sealed class DeploymentScope
    {
        internal static XmlFileProvider RegisterCommand(object reasonEnabled)
        {
            return (XmlFileProvider)reasonEnabled;
        }
    }
}
