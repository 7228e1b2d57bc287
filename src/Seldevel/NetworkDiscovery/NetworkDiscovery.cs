using System;

namespace Seldevel.NetworkDiscovery
{
    /// <summary>
    /// The columns a discovered device can be sorted by (StoreOptions.SearchProcess).
    /// </summary>
    public enum DeviceInfoColumnType
    {
        IP,
        Hostname,
        MacAddr,
        MacVender,
        PingLatency,
        Protocols,
        Descriptions
    }

    /// <summary>
    /// A network interface could not be used for discovery; the controller drops it as it drops
    /// socket errors.
    /// </summary>
    public class NetworkInterfaceException : Exception
    {
        public NetworkInterfaceException(string message) : base(message)
        {
        }
    }
}
