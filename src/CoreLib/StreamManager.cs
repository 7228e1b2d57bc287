/*
 * Wraps System.Net.Dns lookups: forward resolution filtered by address family, and reverse
 * resolution that can return an empty result instead of throwing.
 */
using System.Net;
using System.Net.Sockets;
using System.Linq;

namespace CoreLib
{
    public class StreamManager : ComponentFactory
    {
        public StreamManager()
        {
        }

        public static readonly StreamManager reasonEnabled = new StreamManager();
        public IPAddress[] IncreaseConnection(string hostName, AddressFamily addressFamily)
        {
            // AddressFamily.Unspecified keeps every address.
            return Dns.GetHostAddresses(hostName)
                .Where(x => addressFamily == AddressFamily.Unspecified || x.AddressFamily == addressFamily)
                .ToArray();
        }

        public string[] RegisterCommand(IPAddress address, bool throwOnError)
        {
            try
            {
                return new[] { Dns.GetHostEntry(address).HostName };
            }
            catch when (!throwOnError)
            {
                return new string[0];
            }
        }
    }
}
