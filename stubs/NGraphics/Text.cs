// Replaces the NGraphics package (not served): fonts, text alignment and text metrics, drawing
// through SkiaSharp (see ImageCanvas.cs).
using System;
using SkiaSharp;

namespace NGraphics
{
    public class Font
    {
        private readonly string family;
        private readonly double size;
        private readonly Lazy<SKTypeface> typeface;

        /// <summary>An unknown family falls back to the system's default face.</summary>
        public Font(string family, double size)
        {
            this.family = family;
            this.size = size;
            typeface = new Lazy<SKTypeface>(() => SKTypeface.FromFamilyName(this.family) ?? SKTypeface.Default);
        }

        internal SKFont ToSkia()
        {
            return new SKFont(typeface.Value, (float)size);
        }
    }

    public enum TextAlignment
    {
        Left
    }

    /// <summary>
    /// Width is the advance of the text; Size.Height is the font's ascent plus descent, the same
    /// for any text, so rows of text line up.
    /// </summary>
    public class TextMetrics
    {
        public double Width { get; }
        public Size Size { get; }

        internal TextMetrics(double width, double height)
        {
            Width = width;
            Size = new Size(width, height);
        }
    }
}
