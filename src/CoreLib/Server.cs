/*
 * Holds one assembly-wide static IPAddress, null until some code assigns it.
 */
using System.Net;

namespace CoreLib
{
    internal sealed class Server
    {
        internal static IPAddress reasonEnabled;
    }
}
