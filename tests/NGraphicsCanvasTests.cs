using System.IO;
using NGraphics;
using SkiaSharp;
using Xunit;

namespace Engine.Tests
{
	public class NGraphicsCanvasTests
	{
		[Fact]
		public void FilledRectAndTextReachThePng()
		{
			var canvas = new ImageCanvas(new Size(60, 30));
			canvas.FillRectangle(0, 0, 60, 30, Colors.White);
			canvas.SaveState();
			canvas.Translate(10, 5);
			canvas.FillRectangle(new Rect(0, 0, 20, 10), new Color(1, 0, 0, 1));
			canvas.RestoreState();
			var font = new Font("DejaVu Sans", 14);
			Assert.True(canvas.MeasureText("WWW", font).Width > 10);
			canvas.DrawText("WWW", new Rect(32, 25, 28, 15), font, TextAlignment.Left, null, new SolidBrush(Colors.Black));

			var png = new MemoryStream();
			canvas.GetImage().SaveAsPng(png);
			png.Position = 0;
			using (var bitmap = SKBitmap.Decode(png))
			{
				Assert.Equal(60, bitmap.Width);
				Assert.Equal(new SKColor(255, 0, 0), bitmap.GetPixel(15, 8));
				Assert.Equal(SKColors.White, bitmap.GetPixel(5, 2));
				var dark = 0;
				for (var x = 32; x < 60; x++)
					for (var y = 12; y < 25; y++)
						if (bitmap.GetPixel(x, y).Red < 100)
							dark++;
				Assert.True(dark > 20);
			}
		}
	}
}
