namespace CoreLib
{
    internal sealed class DeploymentScope
    {
        internal static CustomColumnChangedEventHandler RegisterCommand(object reasonEnabled)
        {
            return (CustomColumnChangedEventHandler)reasonEnabled;
        }
    }
}
