using CoreLib;

namespace Seldevel.Controller
{
	// Texts of CollectorSettings.ToText. The names carry no meaning, so the values are hidden strings:
	// opaque placeholders from the member name (see EditorOptions).
	internal static class LocalResources
	{
		internal static string Localized_Compat_AEFA => EditorOptions.Named(nameof(Localized_Compat_AEFA));
		internal static string Localized_Compat_AEFE => EditorOptions.Named(nameof(Localized_Compat_AEFE));
		internal static string Localized_Compat_AEFF => EditorOptions.Named(nameof(Localized_Compat_AEFF));
		internal static string Localized_Compat_AEFJ => EditorOptions.Named(nameof(Localized_Compat_AEFJ));
		internal static string Localized_Compat_AEFO => EditorOptions.Named(nameof(Localized_Compat_AEFO));
		internal static string Localized_Compat_AEFP => EditorOptions.Named(nameof(Localized_Compat_AEFP));
		internal static string Localized_Compat_AEFQ => EditorOptions.Named(nameof(Localized_Compat_AEFQ));
		internal static string Localized_Compat_AEFR => EditorOptions.Named(nameof(Localized_Compat_AEFR));
	}
}
