namespace CoreLib
{
    internal sealed class BuilderOptions
    {
        internal static System.Action<Seldevel.ScriptedDOMPage.ControlHtmlElement, AngleSharp.Html.Dom.IHtmlElement, string> RegisterCommand(object reasonEnabled)
        {
            return (System.Action<Seldevel.ScriptedDOMPage.ControlHtmlElement, AngleSharp.Html.Dom.IHtmlElement, string>)reasonEnabled;
        }
    }
}
