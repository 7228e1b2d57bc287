namespace CoreLib
{
	// Texts of the host grid columns (Columns.cs) and of the rendered trace image (ImageServer.cs).
	// The HostStat_*_DispName values are the names columns look up in the stat registry (StatsNeeded),
	// so they equal the registry's names in LocalizationResources.Sentinel_*.
	internal static class Strings
	{
		internal static string Coms_Error => "Error";
		internal static string Coms_LocalMachine => "Local Machine";

		internal static string HostListStringsDecimal => ".";

		internal static string HostStat_AvgLatency_DispName => LocalizationResources.Sentinel_Average;
		internal static string HostStat_MinLatency_DispName => LocalizationResources.Sentinel_Minimum;
		internal static string HostStat_MaxLatency_DispName => LocalizationResources.Sentinel_Maximum;
		internal static string HostStat_LastLatency_DispName => LocalizationResources.Sentinel_LastLatency;
		internal static string HostStat_AvgJitter_DispName => LocalizationResources.Sentinel_Jitter;
		internal static string HostStat_HopCount_DispName => LocalizationResources.Sentinel_RouteLength;
		internal static string HostStat_Sent_DispName => LocalizationResources.Sentinel_TotalPacketCount;
		internal static string HostStat_Sentinel_DispName => LocalizationResources.Sentinel_SentinelName;
		internal static string HostStat_Received_DispName => "Received";
		internal static string HostStat_Host_DispName => "Host";
		internal static string HostStat_TraceRouteCount_DispName => "Trace count";

		internal static string HostColumn_Error_DisplayName => "Error";
		internal static string HostColumn_Error_MenuCaption => "Errors";
		internal static string HostColumn_Error_Hint => "Number of errors";
		internal static string HostColumn_Sent_DisplayName => "Sent";
		internal static string HostColumn_Sent_Hint => "Number of packets sent";
		internal static string HostColumn_Host_DisplayName => "Host";
		internal static string HostColumn_Host_HeadingCaption => "Host";
		internal static string HostColumn_Host_Hint => "Host";
		internal static string HostColumn_Sentinel_DisplayName => "Sentinel";
		internal static string HostColumn_Sentinel_Hint => "Sentinel that runs the trace";
		internal static string HostColumn_AvgLatency_HeadingCaption => "Avg";
		internal static string HostColumn_AvgLatency_MenuCaption => "Average latency";
		internal static string HostColumn_AvgLatency_Hint => "Average latency (ms)";
		internal static string HostColumn_MinLatency_HeadingCaption => "Min";
		internal static string HostColumn_MinLatency_MenuCaption => "Minimum latency";
		internal static string HostColumn_MinLatency_Hint => "Minimum latency (ms)";
		internal static string HostColumn_MaxLatency_HeadingCaption => "Max";
		internal static string HostColumn_MaxLatency_MenuCaption => "Maximum latency";
		internal static string HostColumn_MaxLatency_Hint => "Maximum latency (ms)";
		internal static string HostColumn_LastLatency_DisplayName => "Last latency";
		internal static string HostColumn_LastLatency_HeadingCaption => "Last";
		internal static string HostColumn_LastLatency_MenuCaption => "Last latency";
		internal static string HostColumn_LastLatency_Hint => "Last latency (ms)";
		internal static string HostColumn_AvgJitter_HeadingCaption => "Jitter";
		internal static string HostColumn_AvgJitter_Hint => "Average jitter (ms)";
		internal static string HostColumn_Loss_DisplayName => "Packet loss";
		internal static string HostColumn_Loss_HeadingCaption => "Loss %";
		internal static string HostColumn_Loss_MenuCaption => "Packet loss";
		internal static string HostColumn_Loss_Hint => "Packet loss (%)";
		internal static string HostColumn_HopCount_HeadingCaption => "Hops";
		internal static string HostColumn_HopCount_Hint => "Number of hops";
		internal static string HostColumn_Hop_DisplayName => "Hop";
		internal static string HostColumn_Hop_Hint => "Hop number";
		internal static string HostColumn_Trace_DisplayName => "Trace";
		internal static string HostColumn_Trace_Hint => "Trace";
		internal static string HostColumn_HostIP_DisplayName => "IP";
		internal static string HostColumn_HostIP_MenuCaption => "IP address";
		internal static string HostColumn_HostIP_Hint => "IP address";
		internal static string HostColumn_Graph_DisplayName => "Graph";
		internal static string HostColumn_Graph_HeadingCaption => "Graph";
		internal static string HostColumn_Graph_Hint => "Latency graph";
		internal static string HostColumn_HostName_DisplayName => "Name";
		internal static string HostColumn_HostName_HeadingCaption => "Name";
		internal static string HostColumn_HostName_MenuCaption => "Host name";
		internal static string HostColumn_HostName_Hint => "Host name";

		internal static string ScreenShotHeaderSummaryLabel => "Summary:";
		internal static string ScreenShotHeaderTargetLabel => "Target:";
		internal static string ScreenShotHeaderSummaryTargetCountLabel => "Targets:";
		internal static string ScreenShotHeaderIPLabel => "IP:";
		internal static string ScreenShotHeaderSamplesTimed => "Samples timed:";
		// {0} version, {1} edition name.
		internal static string ScreenShotFooterText => "Version {0} {1}";
		internal static string EditionNameFree => "Free";
		internal static string EditionNameStandard => "Standard";
		internal static string EditionNamePro => "Pro";

		internal static string TimeGraphHopLabel => "Hop";
		internal static string TimeGraphLatencyAxisLabel => "Latency (ms)";
		internal static string TimeGraphLatencyAxisLabelShort => "ms";
		internal static string TimeGraphPacketLossLabel => "Packet loss (%)";
		internal static string TimeGraphPacketLossLabelShort => "%";
	}
}
