/*
 * Holds one static IPAddress enumerator whose current position is shared by every caller.
 */
using System.Collections.Generic;
using System.Net;

namespace CoreLib
{
    internal sealed class NetworkService
    {
        internal static IEnumerator<IPAddress> reasonEnabled;
    }
}
