// Replaces the NGraphics package (not served): the pen that strokes and the brush that fills a
// shape, drawing through SkiaSharp (see ImageCanvas.cs).
using SkiaSharp;

namespace NGraphics
{
    public class Pen
    {
        internal readonly Color Color;
        internal readonly double Width;

        public Pen(Color color, double width = 1)
        {
            Color = color;
            Width = width;
        }

        internal SKPaint ToPaint()
        {
            return new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = Color.ToSkia(),
                StrokeWidth = (float)Width,
                IsAntialias = true
            };
        }
    }

    public abstract class Brush
    {
        internal abstract SKPaint ToPaint();
    }

    public class SolidBrush : Brush
    {
        internal readonly Color Color;

        public SolidBrush(Color color)
        {
            Color = color;
        }

        internal override SKPaint ToPaint()
        {
            return new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = Color.ToSkia(),
                IsAntialias = true
            };
        }
    }
}
