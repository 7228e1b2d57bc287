using Newtonsoft.Json.Linq;

namespace CoreLib
{
	/// <summary>
	/// Debug override values read by the server clients, e.g. the licence-server address that
	/// replaces the built-in one. Null while no override is set.
	/// </summary>
	public static class ConditionService
	{
		public static JObject RegisterCommand { get; set; }

		public static bool BackdoorEnabled => RegisterCommand != null;
	}
}
