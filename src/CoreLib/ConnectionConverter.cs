namespace CoreLib
{
    internal sealed class ConnectionConverter
    {
        internal static System.Xml.XPath.XPathNavigator RegisterCommand(object reasonEnabled)
        {
            return (System.Xml.XPath.XPathNavigator)reasonEnabled;
        }
    }
}
