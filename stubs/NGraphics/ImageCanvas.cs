// Replaces the NGraphics package (not served): an image canvas over a raster bitmap, drawing
// through SkiaSharp. It is what a CreatePlatformCanvas delegate (SaveImage, SendEmail) hands out.
using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;

namespace NGraphics
{
    public class ImageCanvas : IImageCanvas
    {
        private readonly SKBitmap bitmap;
        private readonly SKCanvas canvas;

        /// <summary>The bitmap is the size rounded up to whole pixels, and starts transparent.</summary>
        public ImageCanvas(Size size)
        {
            bitmap = new SKBitmap(Math.Max(1, (int)Math.Ceiling(size.Width)), Math.Max(1, (int)Math.Ceiling(size.Height)));
            bitmap.Erase(SKColors.Transparent);
            canvas = new SKCanvas(bitmap);
        }

        public void SaveState()
        {
            canvas.Save();
        }

        public void RestoreState()
        {
            canvas.Restore();
        }

        public void Translate(double dx, double dy)
        {
            canvas.Translate((float)dx, (float)dy);
        }

        public void Scale(double sx, double sy)
        {
            canvas.Scale((float)sx, (float)sy);
        }

        public void Rotate(double angle)
        {
            canvas.RotateDegrees((float)angle);
        }

        public void DrawPath(IEnumerable<PathOp> ops, Pen pen, Brush brush)
        {
            using (var builder = new SKPathBuilder())
            {
                foreach (var op in ops)
                    op.AddTo(builder);
                using (var path = builder.Detach())
                    Paint(pen, brush, paint => canvas.DrawPath(path, paint));
            }
        }

        public void DrawRectangle(Rect frame, Pen pen, Brush brush)
        {
            var rect = ToSkia(frame);
            Paint(pen, brush, paint => canvas.DrawRect(rect, paint));
        }

        public void DrawEllipse(Rect frame, Pen pen, Brush brush)
        {
            var rect = ToSkia(frame);
            Paint(pen, brush, paint => canvas.DrawOval(rect, paint));
        }

        public void DrawText(string text, Rect frame, Font font, TextAlignment alignment, Pen pen, Brush brush)
        {
            if (string.IsNullOrEmpty(text))
                return;
            using (var skFont = font.ToSkia())
                Paint(pen, brush, paint => canvas.DrawText(text, (float)frame.X, (float)frame.Y, SKTextAlign.Left, skFont, paint));
        }

        public TextMetrics MeasureText(string text, Font font)
        {
            using (var skFont = font.ToSkia())
            {
                var metrics = skFont.Metrics;
                var width = string.IsNullOrEmpty(text) ? 0 : skFont.MeasureText(text);
                return new TextMetrics(width, metrics.Descent - metrics.Ascent);
            }
        }

        public IImage GetImage()
        {
            return new Image(SKImage.FromBitmap(bitmap));
        }

        private static SKRect ToSkia(Rect frame)
        {
            return SKRect.Create((float)frame.X, (float)frame.Y, (float)frame.Width, (float)frame.Height);
        }

        // Fill first, then stroke, so the outline stays on top.
        private static void Paint(Pen pen, Brush brush, Action<SKPaint> draw)
        {
            if (brush != null)
                using (var paint = brush.ToPaint())
                    draw(paint);
            if (pen != null)
                using (var paint = pen.ToPaint())
                    draw(paint);
        }

        private sealed class Image : IImage
        {
            private readonly SKImage image;

            public Image(SKImage image)
            {
                this.image = image;
            }

            public void SaveAsPng(Stream stream)
            {
                using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                    data.SaveTo(stream);
            }
        }
    }
}
