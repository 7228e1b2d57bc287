namespace CoreLib
{
	// Names and descriptions of the LAN discovery protocols (MenuItemType.cs); a device lists the
	// names of the protocols that found it (NetworkContext.cs).
	internal static class StringConstants
	{
		internal const string PROTO_SUBNET_SCAN_NAME = "Subnet Scan";
		internal const string PROTO_SUBNET_SCAN_DESC = "Sweeps the local subnet with ICMP echo requests";
		internal const string PROTO_MDNS_NAME = "mDNS";
		internal const string PROTO_MDNS_DESC = "Multicast DNS service discovery";
		internal const string PROTO_SSDP_NAME = "SSDP";
		internal const string PROTO_SSDP_DESC = "Simple Service Discovery Protocol";
		internal const string PROTO_ARP_NAME = "ARP";
		internal const string PROTO_ARP_DESC = "Address Resolution Protocol table";
	}
}
