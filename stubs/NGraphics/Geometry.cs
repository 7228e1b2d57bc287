// Replaces the NGraphics package (not served): the size, point and rectangle types the renderers
// lay out with, drawing through SkiaSharp (see ImageCanvas.cs).
using System;

namespace NGraphics
{
    public struct Size
    {
        public double Width { get; set; }
        public double Height { get; set; }

        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }
    }

    public struct Point
    {
        public double X { get; }
        public double Y { get; }

        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// A class, not a struct: callers round a rectangle passed to a helper in place
    /// (ImageServer.RoundPosition) and expect the change to be seen.
    /// </summary>
    public class Rect
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public Rect(Size size) : this(0, 0, size.Width, size.Height)
        {
        }

        public double Bottom => Y + Height;

        /// <summary>Grows every side by dx or dy; negative values shrink it.</summary>
        public void Inflate(double dx, double dy)
        {
            X -= dx;
            Y -= dy;
            Width += 2 * dx;
            Height += 2 * dy;
        }
    }
}
