namespace CoreLib
{
    internal sealed class AssistantScope
    {
        internal static System.Action<Seldevel.ScriptedDOMPage.SelectControlHtmlElement, string> RegisterCommand(object reasonEnabled)
        {
            return (System.Action<Seldevel.ScriptedDOMPage.SelectControlHtmlElement, string>)reasonEnabled;
        }
    }
}
