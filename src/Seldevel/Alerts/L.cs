using CoreLib;

namespace Seldevel.Alerts
{
	// Hidden strings of the alert service: opaque placeholders from the member name (see EditorOptions).
	internal static class L
	{
		internal static string AlertErrorWith => EditorOptions.Named(nameof(AlertErrorWith));
		internal static string AlertSystemServiceName => EditorOptions.Named(nameof(AlertSystemServiceName));
		internal static string AvailableActionTypes => EditorOptions.Named(nameof(AvailableActionTypes));
		internal static string ColonWithNewLine => EditorOptions.Named(nameof(ColonWithNewLine));
		internal static string ConditionTypeNoLongerExists => EditorOptions.Named(nameof(ConditionTypeNoLongerExists));
		internal static string CreatingAlertAction => EditorOptions.Named(nameof(CreatingAlertAction));
		internal static string CreatingAlertCondition => EditorOptions.Named(nameof(CreatingAlertCondition));
		internal static string EmailFrom => EditorOptions.Named(nameof(EmailFrom));
		internal static string EmailSubject => EditorOptions.Named(nameof(EmailSubject));
		internal static string ErrorLoadingAlertDeletingBindings => EditorOptions.Named(nameof(ErrorLoadingAlertDeletingBindings));
		internal static string ForThisHost => EditorOptions.Named(nameof(ForThisHost));
		internal static string InitializingAlertErrored => EditorOptions.Named(nameof(InitializingAlertErrored));
		internal static string InitializingAlertErroredDetail => EditorOptions.Named(nameof(InitializingAlertErroredDetail));
		internal static string InvalidAlertActionType => EditorOptions.Named(nameof(InvalidAlertActionType));
		internal static string LoadingTheHostOf => EditorOptions.Named(nameof(LoadingTheHostOf));
		internal static string NoActionTypeWithName => EditorOptions.Named(nameof(NoActionTypeWithName));
		internal static string NoConditionTypeWithName => EditorOptions.Named(nameof(NoConditionTypeWithName));
		internal static string SetConditionError => EditorOptions.Named(nameof(SetConditionError));
	}

	// Hidden strings of the MOS condition: opaque placeholders from the member name.
	internal static class F
	{
		internal static string CouldNotResolveMOS => EditorOptions.Named(nameof(CouldNotResolveMOS));
		internal static string MOSEquationConfig => EditorOptions.Named(nameof(MOSEquationConfig));
		internal static string MetaData => EditorOptions.Named(nameof(MetaData));
		internal static string Source => EditorOptions.Named(nameof(Source));
		internal static string StatDefDependencies => EditorOptions.Named(nameof(StatDefDependencies));
	}
}
