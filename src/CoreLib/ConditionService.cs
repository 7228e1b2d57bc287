using Newtonsoft.Json.Linq;

namespace CoreLib
{
	/// <summary>
	/// Debug overrides (e.g. server URLs), consulted only while BackdoorEnabled is set; the host
	/// fills them in.
	/// </summary>
	public static class ConditionService
	{
		public static bool BackdoorEnabled { get; set; }

		public static JObject RegisterCommand { get; set; } = new JObject();
	}
}
