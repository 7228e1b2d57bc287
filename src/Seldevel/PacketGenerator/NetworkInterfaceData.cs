/*
 * Describes one selectable network interface. An entry comes either from the static
 * AutomaticNetworkInterface or from a System.Net.NetworkInformation.NetworkInterface whose id,
 * name, unicast addresses, IPv4/IPv6 support and first address per family are copied at
 * construction. Every property is get-only and is assigned only in a constructor, so each entry
 * stays fixed after it is created.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CoreLib;

namespace Seldevel.PacketGenerator
{
    public class NetworkInterfaceData : ViewHelper
    {
        /// <summary>
        /// This constructor is called only for AutomaticNetworkInterface. NetworkInterface,
        /// IPAddresses and both first addresses are left null and both Supports flags false, so
        /// callers must check for this before using them.
        /// </summary>
        private NetworkInterfaceData()
        {
            DisplayName = EditorOptions.RegisterCommand(57379);
            ID = WindowLoader.reasonEnabled;
        }

        /// <summary>
        /// Created once when the type is initialized and shared by every caller.
        /// </summary>
        public static readonly NetworkInterfaceData AutomaticNetworkInterface = new NetworkInterfaceData();

        /// <summary>
        /// Entry for one interface of this machine (IconList.SearchStore), identified by the
        /// system's interface id; IPv6 link-local addresses are not taken as first IPv6 address.
        /// </summary>
        internal NetworkInterfaceData(NetworkInterface networkInterface)
        {
            NetworkInterface = networkInterface;
            ID = networkInterface.Id;
            DisplayName = networkInterface.Name;
            // ToArray builds a new array at construction, so the array later reads as it was at
            // that moment.
            IPAddresses = networkInterface.GetIPProperties().UnicastAddresses.ToArray();
            SupportsIPv4 = networkInterface.Supports(NetworkInterfaceComponent.IPv4);
            SupportsIPv6 = networkInterface.Supports(NetworkInterfaceComponent.IPv6);
            // The first address for each family is looked up separately, InterNetwork for IPv4 and
            // InterNetworkV6 for IPv6.
            FirstIPv4Address = networkInterface.RegisterCommand(AddressFamily.InterNetwork);
            FirstIPv6Address = networkInterface.RegisterCommand(AddressFamily.InterNetworkV6);
        }

        public NetworkInterface NetworkInterface { get; }
        public UnicastIPAddressInformation[] IPAddresses { get; }
        public bool SupportsIPv6 { get; }
        public bool SupportsIPv4 { get; }
        public IPAddress FirstIPv4Address { get; }
        public IPAddress FirstIPv6Address { get; }
        public string ID { get; }
        public string DisplayName { get; }
    }
}
