/*
 * Wraps the shared host model in a CoreLib type, with an implicit conversion that copies alias,
 * ID, IP address and host name from a Host.
 */
using System.Net;
using Remoting;
using Seldevel.Model;

namespace CoreLib
{
    [ConstructClass(ConstructType.ClassInstance)]
    public class ToolboxDictionary : BasicHost, IHost
    {
        public ToolboxDictionary()
        {
        }

        public static implicit operator ToolboxDictionary(Host host)
        {
            return new ToolboxDictionary { AliasName = host.AliasName, HostID = host.HostID, IPAddress = host.IPAddress, HostName = host.HostName };
        }

        public static implicit operator Host(ToolboxDictionary license)
        {
            return null;
        }
    }
}
