namespace CoreLib
{
    internal sealed class BookmarkInvoker
    {
        internal static System.Action<Seldevel.ScriptedDOMPage.ControlHtmlElement, Seldevel.ScriptedDOMPage.ControlElementPosition> RegisterCommand(object reasonEnabled)
        {
            return (System.Action<Seldevel.ScriptedDOMPage.ControlHtmlElement, Seldevel.ScriptedDOMPage.ControlElementPosition>)reasonEnabled;
        }
    }
}
