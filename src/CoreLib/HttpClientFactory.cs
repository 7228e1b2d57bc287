using Seldevel.Licensing;

namespace CoreLib
{
	/// <summary>
	/// Default edition source of the engine service and the setting storage. It follows the
	/// current licence of LicenseService; without one the engine runs as an unlicensed install,
	/// in Free mode.
	/// </summary>
	public static class HttpClientFactory
	{
		public static ILicenseService LicenseService { get; set; }

		public static LicenseStatusMode RevisionStatus()
		{
			var license = LicenseService?.GetCurrent();
			return license == null ? LicenseStatusMode.Free : license.EffectiveMode;
		}
	}
}
