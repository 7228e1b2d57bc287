namespace CoreLib
{
	// Texts of the raw-socket ICMP packet generator (ToolbarDesigner.cs).
	internal static class Resources
	{
		internal static string cannot_send_ipv4 => "Cannot send IPv4 packets";
		internal static string cannot_send_ipv6 => "Cannot send IPv6 packets";
		// {0} smallest packet size.
		internal static string icmp_too_tiny => "ICMP packet size must be at least {0} bytes";
		// {0} address family.
		internal static string unsupported_target_family => "Unsupported target address family: {0}";
		internal static string packet_cleaner_started => "Packet cleaner started";
		internal static string packet_sender_started => "Packet sender started";
		internal static string unable_store_pending => "Unable to store pending packet";
		// {0} reason, {1} IP version prefix, {2} error code.
		internal static string unable_to_send_packet => "Unable to send packet ({0}, {1}, error {2})";
		internal static string unable_set_dont_fragment => "unable to set don't fragment";
		internal static string unable_set_tos => "unable to set type of service";
		internal static string ipv4_prefix => "IPv4";
		internal static string ipv6_prefix => "IPv6";
		internal static string ipv4_collector_started => "IPv4 collector started";
		internal static string ipv6_collector_started => "IPv6 collector started";
		internal static string reader_finished => "Reader finished";
	}
}
