using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using CoreLib;
using LicenseServer;
using Newtonsoft.Json.Linq;
using Seldevel.Licensing;
using Xunit;

namespace Engine.Tests
{
	[Collection("Licence server override")]
	public class LicensingServiceTests
	{
		// The licence service's registration record, kept as the start keeps it.
		readonly string record = Path.Combine(Path.GetTempPath(), "license-" + Guid.NewGuid().ToString("N") + ".txt");

		[Fact]
		public async Task KeyCodeIsRefusedAndEditionStaysFree()
		{
			using (var server = new RefusingLicenseServer(TestPorts.FreePort()))
			using (var service = new EditorProvider(new LicenseRecordFile(record)))
			{
				ConditionService.RegisterCommand = new JObject { [EditorOptions.RegisterCommand(60671)] = server.Address.ToString() };
				try
				{
					var unlicensed = service.GetCurrent().EffectiveMode;

					var license = await service.ValidateLicenseKey("abcd-1234-efgh", "holder", "holder@example.org", null);
					service.ApplyLicense(license.ID, LicenseStatusMode.Professional);

					Assert.Equal(1, server.Requests);
					Assert.NotNull(license.ExceptionBundle);
					Assert.Equal(EntitlementSource.None, license.Source);
					Assert.Equal(LicenseStatusMode.Free, unlicensed);
					Assert.Equal(unlicensed, service.GetCurrent().EffectiveMode);
					Assert.False(((EditorScope)service.GetCurrent()).Entitled);
					Assert.True(service.ShowIcon);
				}
				finally
				{
					ConditionService.RegisterCommand = null;
				}
			}
		}

		[Fact]
		public void MalformedKeyIsRejectedWithoutAServerCall()
		{
			using (var service = new EditorProvider(new LicenseRecordFile(record)))
			{
				var license = service.ValidateLicenseKey("no key!", null, null, null).Result;
				Assert.Equal(InvalidReason.InvalidKeyString, ((EditorScope)license).InvalidReason);
				Assert.Equal(LicenseStatusMode.Free, license.EffectiveMode);
				Assert.False(service.ShowIcon);
			}
		}

		[Theory]
		[InlineData(LicenseStatusMode.Free, true, false, false)]
		[InlineData(LicenseStatusMode.Standard, false, true, false)]
		[InlineData(LicenseStatusMode.Professional, false, false, true)]
		[InlineData(LicenseStatusMode.Unknown, false, false, false)]
		public void EachEditionGateAnswersForItsEdition(LicenseStatusMode mode, bool free, bool standard, bool pro)
		{
			var license = new RemoteLicense { EffectiveMode = mode, MaintenanceGoodThrough = DateTime.Now.AddDays(30) };
			Assert.Equal(free, LicenseExtensions.IsFree(license));
			Assert.Equal(free, mode.IsFree());
			Assert.Equal(standard, LicenseExtensions.IsStandard(license));
			Assert.Equal(pro, LicenseExtensions.IsPro(license));
			// cloud needs a paid edition and active maintenance
			Assert.Equal(standard || pro, LicenseExtensions.IsCloudConnectEnabled(license));
			license.MaintenanceGoodThrough = DateTime.Now.AddDays(-1);
			Assert.False(LicenseExtensions.IsCloudConnectEnabled(license));
			license.IsSubscription = true;
			Assert.Equal(standard || pro, LicenseExtensions.IsCloudConnectEnabled(license));
		}

		[Fact]
		public void BundleWithBadSignatureIsNotTaken()
		{
			using (var service = new EditorProvider(new LicenseRecordFile(record)))
			{
				var payload = EditorOptions.RegisterCommand(63782) + "=3\n"
					+ EditorOptions.RegisterCommand(63818) + "=ABCD-1234-EFGH\n"
					+ EditorOptions.RegisterCommand(63723) + "=" + EditorScope.reasonEnabled + "\n";
				string bundleText = EditorOptions.RegisterCommand(63666) + "=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "\n"
					+ EditorOptions.RegisterCommand(63673) + "=" + Convert.ToBase64String(new byte[64]) + "\n";
				var license = (EditorScope)service.GetCurrent();

				license.SaveFunction(DirectoryList.SearchProcess(bundleText, EditorScope.reasonEnabled, true), "ABCD-1234-EFGH", "holder");
				license.Apply(LicenseStatusMode.Professional);

				Assert.Equal(EntitlementSource.None, license.Source);
				Assert.Equal(LicenseStatusMode.Free, license.EffectiveMode);
				Assert.False(license.IsOK);
			}
		}
	}
}
