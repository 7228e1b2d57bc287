using CoreLib;

namespace Seldevel
{
	// Texts of the tray notification and web request alert actions (Alerts/Actions/Actions.cs). Members
	// whose names carry no meaning are hidden strings: opaque placeholders from the member name (see
	// EditorOptions).
	internal static class SeldevelLocalization
	{
		internal static string AlertActionFrom_ => "Alert action from ";
		internal static string NetScan_AlertTest_TrayIconTitle => "Alert test";
		internal static string NetScan_AlertTest_TrayIconMessage => "This is a test alert notification.";
		internal static string NetScan_AlertTest_TrayIconMessage2 => "This is a test alert: the tray icon changes.";
		internal static string AlertAction_TestConsole_MightNotBeDisplayedHere => "The output of this action might not be displayed here.";

		internal static string EBPVSI => EditorOptions.Named(nameof(EBPVSI));
		internal static string d1i04 => EditorOptions.Named(nameof(d1i04));
		internal static string lnV => EditorOptions.Named(nameof(lnV));
		internal static string d1hAe => EditorOptions.Named(nameof(d1hAe));
		internal static string fpL0 => EditorOptions.Named(nameof(fpL0));
		internal static string d1hAz => EditorOptions.Named(nameof(d1hAz));
		internal static string rbat => EditorOptions.Named(nameof(rbat));
		internal static string aanm => EditorOptions.Named(nameof(aanm));
		internal static string cfxs => EditorOptions.Named(nameof(cfxs));
		internal static string des => EditorOptions.Named(nameof(des));
		internal static string t9gKn => EditorOptions.Named(nameof(t9gKn));
		internal static string PfjE1 => EditorOptions.Named(nameof(PfjE1));
		internal static string PfjiI => EditorOptions.Named(nameof(PfjiI));
		internal static string zEph => EditorOptions.Named(nameof(zEph));
		internal static string asSBO => EditorOptions.Named(nameof(asSBO));
	}
}
