using System.Globalization;

namespace CoreLib
{
	// Hidden strings. The original texts are not recovered: each id or member gives a stable opaque
	// placeholder (the same in every process, distinct per id), usable as key, file name and identifier.
	internal static class EditorOptions
	{
		internal static string RegisterCommand(int id)
		{
			return "hs" + id.ToString(CultureInfo.InvariantCulture);
		}

		internal static string LookupTarget => Named(nameof(LookupTarget));
		internal static string illmo => Named(nameof(illmo));
		internal static string mainVertex => Named(nameof(mainVertex));
		internal static string ProgressTitle => Named(nameof(ProgressTitle));
		internal static string AllowDiagnosticOutput => Named(nameof(AllowDiagnosticOutput));
		internal static string TimecodeFormat => Named(nameof(TimecodeFormat));

		internal static string Named(string member)
		{
			return "hs_" + member;
		}
	}
}
