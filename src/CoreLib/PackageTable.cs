/*
 * Holds one assembly-wide static IHtmlTextAreaElement, null until some code assigns it.
 */
using Jint.Parser;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;

namespace CoreLib
{
    internal sealed class PackageTable
    {
        internal static IHtmlTextAreaElement reasonEnabled;
    }
}
