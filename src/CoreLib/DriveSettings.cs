using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CoreLib
{
    public static class DriveSettings
    {
        /// <summary>
        /// Returns the first unicast address of the given family, skipping IPv6 link-local ones, or
        /// null if none matches.
        /// </summary>
        public static IPAddress RegisterCommand(this NetworkInterface iface, AddressFamily addressFamily)
        {
            return iface.GetIPProperties().UnicastAddresses
                .Select(x => x.Address)
                .FirstOrDefault(x => x.AddressFamily == addressFamily && !x.IsIPv6LinkLocal);
        }

        public static byte[] IncreaseConnection(int length, byte[] code)
        {
            // A zero or negative length yields an empty array rather than throwing.
            if (length < 1)
            {
                return new byte[0];
            }

            var result = new byte[length];

            // Copies up to length bytes of code and fills the rest with spaces (byte 32); longer
            // input is cut, e.g. length 5 and code {65,66} gives {65,66,32,32,32}.
            for (var i = 0; i < length; i++)
            {
                result[i] = (code.Length > i) ? code[i] : (byte) 32;
            }


            return result;
        }
    }
}
