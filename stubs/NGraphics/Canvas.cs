// Replaces the NGraphics package (not served): the canvas interfaces the renderers draw on and the
// convenience overloads they call, drawing through SkiaSharp (see ImageCanvas.cs).
using System.Collections.Generic;
using System.IO;

namespace NGraphics
{
    public interface ICanvas
    {
        void SaveState();
        void RestoreState();
        void Translate(double dx, double dy);
        void Scale(double sx, double sy);
        /// <summary>Degrees; positive turns clockwise on screen (y grows downward).</summary>
        void Rotate(double angle);
        /// <summary>Fills with the brush, then strokes with the pen; either may be null.</summary>
        void DrawPath(IEnumerable<PathOp> ops, Pen pen, Brush brush);
        void DrawRectangle(Rect frame, Pen pen, Brush brush);
        void DrawEllipse(Rect frame, Pen pen, Brush brush);
        /// <summary>The text starts at frame.X with its baseline at frame.Y.</summary>
        void DrawText(string text, Rect frame, Font font, TextAlignment alignment, Pen pen, Brush brush);
        TextMetrics MeasureText(string text, Font font);
    }

    public interface IImage
    {
        void SaveAsPng(Stream stream);
    }

    public interface IImageCanvas : ICanvas
    {
        IImage GetImage();
    }

    public static class CanvasExtensions
    {
        public static void Scale(this ICanvas canvas, double scale)
        {
            canvas.Scale(scale, scale);
        }

        public static void FillRectangle(this ICanvas canvas, Rect frame, Brush brush)
        {
            canvas.DrawRectangle(frame, null, brush);
        }

        public static void FillRectangle(this ICanvas canvas, Rect frame, Color color)
        {
            canvas.DrawRectangle(frame, null, new SolidBrush(color));
        }

        public static void FillRectangle(this ICanvas canvas, double x, double y, double width, double height, Color color)
        {
            canvas.DrawRectangle(new Rect(x, y, width, height), null, new SolidBrush(color));
        }

        public static void DrawRectangle(this ICanvas canvas, double x, double y, double width, double height, Pen pen, Brush brush)
        {
            canvas.DrawRectangle(new Rect(x, y, width, height), pen, brush);
        }

        public static void StrokeRectangle(this ICanvas canvas, Rect frame, Color color, double width)
        {
            canvas.DrawRectangle(frame, new Pen(color, width), null);
        }

        public static void DrawEllipse(this ICanvas canvas, double x, double y, double width, double height, Pen pen, Brush brush)
        {
            canvas.DrawEllipse(new Rect(x, y, width, height), pen, brush);
        }

        public static void DrawLine(this ICanvas canvas, double x1, double y1, double x2, double y2, Color color, double width)
        {
            canvas.DrawPath(new PathOp[] { new MoveTo(x1, y1), new LineTo(x2, y2) }, new Pen(color, width), null);
        }

        /// <summary>The text starts at point.X with its baseline at point.Y.</summary>
        public static void DrawText(this ICanvas canvas, string text, Point point, Font font, Brush brush)
        {
            canvas.DrawText(text, new Rect(point.X, point.Y, 0, 0), font, TextAlignment.Left, null, brush);
        }
    }
}
