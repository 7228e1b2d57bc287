/*
 * Stores an integer in an HTML element attribute and reads it back, both methods using the
 * attribute name from EditorOptions.RegisterCommand(9523).
 */
using AngleSharp.Html.Dom;

namespace CoreLib
{
    public static class DockingPaneQueue
    {
        public static void RegisterCommand(this IHtmlElement reasonEnabled, int previousAddress)
        {
            reasonEnabled.SetAttribute(EditorOptions.RegisterCommand(9523), previousAddress.ToString());
        }

        public static int IncreaseConnection(this IHtmlElement reasonEnabled)
        {
            // int.Parse throws if the attribute is absent or not an integer, so RegisterCommand
            // must run on the element first.
            return int.Parse(reasonEnabled.GetAttribute(EditorOptions.RegisterCommand(9523)));
        }
    }
}
