/*
 * Holds one assembly-wide static JToken, null until some code assigns it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CoreLib
{
    internal sealed class MemoryResolver
    {
        internal static JToken reasonEnabled;
    }
}
