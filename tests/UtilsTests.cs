using System;
using System.Linq;
using System.Net;
using Seldevel.Utils;
using Xunit;

namespace Engine.Tests
{
	public class UtilsTests
	{
		[Theory]
		[InlineData("1 day 2 hours 3 minutes 4 seconds 5 milliseconds")]
		[InlineData("-1 hour 30 minutes")]
		[InlineData("0 seconds")]
		public void TimeSpanDisplayReadsBack(string text)
		{
			Assert.Equal(text, TimeSpanParser.TimeSpanToDisplay(TimeSpanParser.TimeSpanFromString(text)));
		}

		[Fact]
		public void TimeSpanParsesShortFormsAndSign()
		{
			Assert.Equal(TimeSpan.FromSeconds(60), TimeSpanParser.TimeSpanFromString("+60 seconds"));
			Assert.Equal(TimeSpan.FromMinutes(-90), "-1h30m".TimeSpanFromString());
			Assert.Equal("2 hours", TimeSpanParser.TimeSpanToDisplay(TimeSpan.FromMinutes(150), true));
			Assert.Throws<FormatException>(() => TimeSpanParser.TimeSpanFromString("5 parsecs"));
		}

		[Fact]
		public void MaskMatchesPrefixWildcardAndTextRoundTrip()
		{
			var mask = global::Utils.ActivityEventArgsSelectionType.DisconnectCondition("10.1.0.0/16, 192.168.*.7");
			Assert.True(mask.Contains(IPAddress.Parse("10.1.200.3")));
			Assert.False(mask.Contains(IPAddress.Parse("10.2.0.1")));
			Assert.True(mask.Contains(IPAddress.Parse("192.168.44.7")));
			Assert.False(mask.Contains(IPAddress.Parse("192.168.44.8")));
			Assert.True(global::Utils.ActivityEventArgsSelectionType.DisconnectCondition(mask.ToString()).Contains(IPAddress.Parse("10.1.0.1")));
			Assert.Throws<FormatException>(() => global::Utils.Mask.Parse("10.1.0.0/40"));
		}

		[Fact]
		public void SubnetHostsSkipNetworkAndBroadcast()
		{
			var hosts = global::Utils.ActivityEventArgsSelectionType.IncreaseConnection(IPAddress.Parse("192.168.1.77"), 2).ToList();
			Assert.Equal(new[] { IPAddress.Parse("192.168.1.77"), IPAddress.Parse("192.168.1.78") }, hosts);
		}

		[Fact]
		public void DbTimestampRoundTripsAsUtcAndBucketsFloor()
		{
			var local = new DateTime(2024, 3, 5, 10, 20, 30, 123, DateTimeKind.Local);
			DateTime back = global::Utils.EmulatorProviderSelectionType.SearchStore(global::Utils.EmulatorProviderSelectionType.InsertToolbar(local));
			Assert.Equal(DateTimeKind.Utc, back.Kind);
			Assert.Equal(local.ToUniversalTime(), back);
			var utc = new DateTime(2024, 3, 5, 10, 24, 30, DateTimeKind.Utc);
			Assert.Equal(new DateTime(2024, 3, 5, 10, 20, 0, DateTimeKind.Utc), global::Utils.EmulatorProviderSelectionType.IncreaseConnection(utc, TimeSpan.FromMinutes(5)));
		}
	}
}
