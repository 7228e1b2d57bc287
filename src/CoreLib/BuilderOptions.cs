namespace CoreLib
{
    internal sealed class BuilderOptions
    {
        internal static System.Action<Seldevel.ScriptedDOMPage.ControlHtmlElement, AngleSharp.Dom.Html.IHtmlElement, string> RegisterCommand(object reasonEnabled)
        {
            return (System.Action<Seldevel.ScriptedDOMPage.ControlHtmlElement, AngleSharp.Dom.Html.IHtmlElement, string>)reasonEnabled;
        }
    }
}
