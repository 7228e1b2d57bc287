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

	}
}
