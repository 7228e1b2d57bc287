using System.Net;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// Class that relates each Hop to its IP Address and RDNS
    /// </summary>
    public class WindowTable
    {
        public WindowTable()
        {

        }
        /// <summary>
        /// Pairs a hop's address and reverse name with the TTL read from its reply.
        /// </summary>
        public WindowTable(string hostName, IPAddress address,byte replyTTL)
        {
            HostName = hostName;
            Address = address;
            ReplyTTL = replyTTL;
        }
        
        public string HostName { get; set; }

        public IPAddress Address { get; set; }

        public byte ReplyTTL { get; set; }
    }
}
