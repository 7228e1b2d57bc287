// Replaces the NGraphics package (not served): colours with components from 0 to 1, drawing
// through SkiaSharp (see ImageCanvas.cs).
using System;
using SkiaSharp;

namespace NGraphics
{
    public struct Color
    {
        internal readonly double R;
        internal readonly double G;
        internal readonly double B;
        internal readonly double A;

        public Color(double red, double green, double blue, double alpha)
        {
            R = red;
            G = green;
            B = blue;
            A = alpha;
        }

        public Color WithAlpha(double alpha)
        {
            return new Color(R, G, B, alpha);
        }

        /// <summary>Hue, saturation, brightness and alpha all run from 0 to 1.</summary>
        public static Color FromHSB(double hue, double saturation, double brightness, double alpha)
        {
            if (saturation <= 0)
                return new Color(brightness, brightness, brightness, alpha);
            var h = (hue - Math.Floor(hue)) * 6;
            var sector = (int)Math.Floor(h);
            var f = h - sector;
            var p = brightness * (1 - saturation);
            var q = brightness * (1 - saturation * f);
            var t = brightness * (1 - saturation * (1 - f));
            switch (sector)
            {
                case 0: return new Color(brightness, t, p, alpha);
                case 1: return new Color(q, brightness, p, alpha);
                case 2: return new Color(p, brightness, t, alpha);
                case 3: return new Color(p, q, brightness, alpha);
                case 4: return new Color(t, p, brightness, alpha);
                default: return new Color(brightness, p, q, alpha);
            }
        }

        internal SKColor ToSkia()
        {
            return new SKColor(ToByte(R), ToByte(G), ToByte(B), ToByte(A));
        }

        private static byte ToByte(double value)
        {
            return (byte)Math.Round(Math.Min(1, Math.Max(0, value)) * 255);
        }
    }

    public static class Colors
    {
        public static readonly Color Black = new Color(0, 0, 0, 1);
        public static readonly Color White = new Color(1, 1, 1, 1);
        public static readonly Color LightGray = new Color(211 / 255.0, 211 / 255.0, 211 / 255.0, 1);
        public static readonly Color Clear = new Color(0, 0, 0, 0);
    }
}
