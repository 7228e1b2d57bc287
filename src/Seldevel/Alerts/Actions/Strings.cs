using CoreLib;

namespace Seldevel.Alerts.Actions
{
	// Texts of the alert actions in LogToFile.cs.
	internal static class Strings
	{
		internal static string Time => "Time";
		// Marker of a lost packet; the name carries no meaning, so it is a hidden string (see EditorOptions).
		internal static string LoRwss => EditorOptions.Named(nameof(LoRwss));
		internal static string SoftTracesCurrentlyNotSupported => "Soft traces are currently not supported.";
		internal static string ThisIsATestLogEntry => "This is a test log entry.";
		// {0} file path.
		internal static string GenerationCompletedForFilePath0 => "Generation completed for file path {0}";
		// {0} ToThisGroup, {1} group ID.
		internal static string Add => "Add {0} {1}";
		internal static string Remove => "Remove {0} {1}";
		internal static string ToThisGroup => "to this group:";
		internal static string InvalidGroupIDSpecified => "Invalid group ID specified.";
		// {0} group ID, {1} RoutePerspective.
		internal static string _0NotFound1 => "{0} not found in {1}";
		internal static string RoutePerspective => "Route Perspective";
		internal static string HandleSoundCallbackisnotsetForthisPlaySoundinstance => "HandleSoundCallback is not set for this PlaySound instance.";
		// {0} sound file.
		internal static string PlayingSoundFile0 => "Playing sound file {0}";
		internal static string ViewingFullRouteFrom0 => "Viewing full route";
		internal static string ViewingCutRouteAt0 => "Viewing cut route";
		// {0} comment text.
		internal static string Auto0 => "Auto: {0}";
	}

	// Keys of the JSON result of the test runs in LogToFile.cs.
	internal static class JsonConstants
	{
		internal const string Filepath = "filepath";
		internal const string Line = "line";
		internal const string Error = "error";
	}
}
