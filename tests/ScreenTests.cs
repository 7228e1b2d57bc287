using CoreLib;
using MetaUI;
using Xunit;

namespace Engine.Tests
{
	public class ScreenTests
	{
		public class PageSettings
		{
			public string Title { get; set; }
			public int Count { get; set; }
			public bool Enabled { get; set; }
		}

		[Fact]
		public void MetaSettingsBuiltFromAnObjectRoundTripThroughJson()
		{
			var source = new PageSettings { Title = "trace", Count = 7, Enabled = true };
			var json = new MetaSettings(source).Serialize(false);

			var target = new PageSettings();
			MetaSettings.Deserialize(json).Save(target);

			Assert.Equal("trace", target.Title);
			Assert.Equal(7, target.Count);
			Assert.True(target.Enabled);
		}

		[Fact]
		public void LossPercentCountsAnsweredAndLostProbes()
		{
			var point = new MenuType { LatencyCount = 8, LostPacketCount = 2 };
			Assert.Equal(20f, point.LostPacketPc, 3);
		}
	}
}
