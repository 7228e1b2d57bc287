/*
 * Holds one assembly-wide static HttpContent, null until some code assigns it.
 */
using System.Net.Http;

namespace CoreLib
{
    internal sealed class StreamEditor
    {
        internal static HttpContent reasonEnabled;
    }
}
