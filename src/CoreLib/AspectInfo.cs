namespace CoreLib
{
    internal sealed class AspectInfo
    {
        internal static System.ComponentModel.PropertyChangedEventHandler RegisterCommand(object reasonEnabled)
        {
            return (System.ComponentModel.PropertyChangedEventHandler)reasonEnabled;
        }
    }
}
