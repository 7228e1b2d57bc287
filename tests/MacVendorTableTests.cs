using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using MacAddressVendorLookup;
using Xunit;

namespace Engine.Tests
{
	public class MacVendorTableTests
	{
		[Fact]
		public async Task LookupTakesLongestRegisteredPrefix()
		{
			var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
			File.WriteAllText(path,
				"Registry,Assignment,Organization Name,Organization Address\n" +
				"MA-S,70B3D5F2F,Small Block Ltd,\"1 Road, Town \"\n" +
				"MA-L,70B3D5,IEEE Registration Authority,445 Hoes Lane\n" +
				"MA-L,F4BD9E,\"Cisco Systems, Inc\",80 West Tasman Drive\n" +
				"broken line\n");
			try
			{
				var reader = new MacVendorBinaryReader();
				using (var stream = File.OpenRead(path))
					await reader.Init(stream);
				var matcher = new AddressMatcher(reader);

				Assert.Equal("Small Block Ltd", matcher.FindInfo(PhysicalAddress.Parse("70-B3-D5-F2-F0-01")).Organization);
				Assert.Equal("IEEE Registration Authority", matcher.FindInfo(PhysicalAddress.Parse("70B3D5000001")).Organization);
				Assert.Equal("Cisco Systems, Inc", matcher.FindInfo(PhysicalAddress.Parse("f4:bd:9e:00:11:22")).Organization);
				Assert.Null(matcher.FindInfo(PhysicalAddress.Parse("001122334455")));
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public async Task EmptyTableLoadsAndFindsNoVendor()
		{
			var reader = new MacVendorBinaryReader();
			await reader.Init(new MemoryStream());
			var matcher = new AddressMatcher(reader);

			Assert.Null(matcher.FindInfo(PhysicalAddress.Parse("F4BD9E001122")));
			Assert.Null(matcher.FindInfo(null));
		}
	}
}
