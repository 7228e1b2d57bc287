/*
 * Holds text constants: one fixed message, and seven strings in ViewInfo that are fetched from
 * EditorOptions.RegisterCommand once, when ViewInfo is first used.
 */
namespace CoreLib {
	public class IconEditor {
		public const string reasonEnabled = "Support ticket submitted!";

		public static class ViewInfo {
			/// <summary>
			/// These fields are static but not readonly, so other code can overwrite them after
			/// they are set.
			/// </summary>
			public static string reasonEnabled = EditorOptions.RegisterCommand(156268);

			public static string previousAddress = EditorOptions.RegisterCommand(156524);

			public static string dataMap = EditorOptions.RegisterCommand(156800);

			public static string categoryEnabled = EditorOptions.RegisterCommand(157028);

			public static string lockCache = EditorOptions.RegisterCommand(157099);

			public static string queryCollection = EditorOptions.RegisterCommand(157441);

			public static string currentGenerator = EditorOptions.RegisterCommand(157791);
		}
	}
}
