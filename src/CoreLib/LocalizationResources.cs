namespace CoreLib
{
	// Stat registry names (StatDefList in StatDefList.cs; the same names as its *Key constants) and
	// texts of the stat registry and the trace graph.
	internal static class LocalizationResources
	{
		internal static string Sentinel_RouteChanged => "RouteChanged";
		internal static string Sentinel_HasAlert => "HasAlert";
		internal static string Sentinel_ConfigName => "ConfigName";
		internal static string Sentinel_SentinelName => "SentinelName";
		internal static string Sentinel_CollectorStatus => "CollectorStatus";
		internal static string Sentinel_LastLatency => "LastLatency";
		internal static string Sentinel_Jitter => "Jitter";
		internal static string Sentinel_Average => "Average";
		internal static string Sentinel_Minimum => "Minimum";
		internal static string Sentinel_Maximum => "Maximum";
		internal static string Sentinel_TotalPacketCount => "TotalPacketCount";
		internal static string Sentinel_LostPacketCount => "LostPacketCount";
		internal static string Sentinel_RouteLength => "RouteLength";
		internal static string Sentinel_HostHopNumber => "HostHopNumber";

		// {0} column name, {1} detail.
		internal static string StatsManager_ColumnIndexException => "No stats column named {0}. {1}";
		internal static string Exception_34 => EditorOptions.Named(nameof(Exception_34));
		internal static string Exception_35 => EditorOptions.Named(nameof(Exception_35));

		internal static class Strings
		{
			internal static string TraceGraphRoundTrip => "Round Trip";
		}
	}
}

// Imported by ImageServer.cs (using LocalizationResources; using Seldevel.Properties;). Their texts
// resolve to CoreLib.Strings and CoreLib.LocalizationResources, so the namespaces hold no types.
namespace LocalizationResources
{
}

namespace Seldevel.Properties
{
}
