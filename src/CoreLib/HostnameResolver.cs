using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace CoreLib
{
    /// <summary>
    /// The reverse name lookup LAN discovery uses (MethodStream): the host's name first, then its
    /// aliases when asked for all names; none when the lookup fails.
    /// </summary>
    public sealed class HostnameResolver : MethodStream
    {
        public string[] RegisterCommand(IPAddress address, bool allNames)
        {
            try
            {
                IPHostEntry entry = Dns.GetHostEntry(address);
                return allNames ? new[] { entry.HostName }.Concat(entry.Aliases).ToArray() : new[] { entry.HostName };
            }
            catch (SocketException)
            {
                return new string[0];
            }
        }

        public void Dispose()
        {
        }
    }
}
