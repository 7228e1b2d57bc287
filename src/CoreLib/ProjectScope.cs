/*
 * Maps an address family to a ComponentLoader value: InterNetworkV6 gives dataMap, InterNetwork
 * gives previousAddress, and any other family, such as Unix, gives reasonEnabled.
 */
using System.Net.Sockets;

namespace CoreLib
{
    public class ProjectScope
    {
        public static ComponentLoader RegisterCommand(AddressFamily reasonEnabled)
        {
            if (reasonEnabled == AddressFamily.InterNetworkV6)
            {
                return ComponentLoader.dataMap;
            }
            if (reasonEnabled == AddressFamily.InterNetwork)
            {
                return ComponentLoader.previousAddress;
            }
            return ComponentLoader.reasonEnabled;
        }
    }
}
