namespace CoreLib
{
    internal sealed class ServerStack
    {
        internal static ViewManager RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as ViewManager;
        }
    }
}
