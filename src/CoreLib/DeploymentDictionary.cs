namespace CoreLib
{
    internal sealed class DeploymentDictionary
    {
        internal static DynamicDnsModeChangedEventHandler RegisterCommand(object reasonEnabled)
        {
            return (DynamicDnsModeChangedEventHandler)reasonEnabled;
        }
    }
}
