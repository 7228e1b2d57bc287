/*
 * Holds one assembly-wide static IClientTransport, null until some code assigns it.
 */
using Remoting;
using System.Net.Http;

namespace CoreLib
{
    internal sealed class ToolboxSerializer
    {
        internal static IClientTransport reasonEnabled;
    }
}
