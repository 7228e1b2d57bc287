/*
 * Holds one static ClientSentinelInfo sequence; if lazy, each enumeration reruns its source.
 */
using AngleSharp.Html.Parser;
using Seldevel.Controller;
using System.Collections.Generic;

namespace CoreLib
{
    internal sealed class XmlFileSettings
    {
        internal static IEnumerable<ClientSentinelInfo> reasonEnabled;
    }
}
