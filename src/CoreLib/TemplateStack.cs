/*
 * Holds one assembly-wide static AspectSite value shared by every caller.
 */
using Utils;
using System.Xml.Schema;

namespace CoreLib
{
    internal sealed class TemplateStack
    {
        internal static AspectSite reasonEnabled;
    }
}
