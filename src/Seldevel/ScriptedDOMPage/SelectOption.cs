using AngleSharp.Html.Dom;

namespace Seldevel.ScriptedDOMPage
{
    /// <summary>
    /// Value and text of one option of a select control, taken when it is read.
    /// </summary>
    public class SelectOption
    {
        public string Value { get; private set; }

        public string Text { get; private set; }

        public static SelectOption FromElement(IHtmlOptionElement element)
        {
            return new SelectOption { Value = element.Value, Text = element.Text };
        }

        /// <summary>
        /// True when value and text are equal, so an option changed in either counts as changed.
        /// </summary>
        public bool AreSame(SelectOption other)
        {
            return other != null && Value == other.Value && Text == other.Text;
        }
    }
}
