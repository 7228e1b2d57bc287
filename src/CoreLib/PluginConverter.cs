using System;
using System.Globalization;

namespace CoreLib
{
    /// <summary>
    /// A colour whose red, green, blue and alpha run from 0 to 1, the range NGraphics takes them in
    /// (CommandSite.RegisterCommand passes them on unchanged). The default value is transparent
    /// black.
    /// </summary>
    public struct PluginConverter
    {
        public PluginConverter(float red, float green, float blue, float alpha)
        {
            ReplaceNode = red;
            ReduceControl = green;
            SearchProcess = blue;
            SelectEmulator = alpha;
        }

        /// <summary>Red.</summary>
        public float ReplaceNode { get; }

        /// <summary>Green.</summary>
        public float ReduceControl { get; }

        /// <summary>Blue.</summary>
        public float SearchProcess { get; }

        /// <summary>Alpha; 0 is fully transparent.</summary>
        public float SelectEmulator { get; }

        /// <summary>
        /// Transparent black. CloseOutline returns it for text it cannot read, so a palette entry
        /// that does not parse draws nothing instead of failing the palette's static initializer.
        /// </summary>
        public static PluginConverter RegisterCommand => default(PluginConverter);

        /// <summary>Opaque red, the colour of the packet-loss marks.</summary>
        public static PluginConverter ShowIcon => new PluginConverter(1f, 0f, 0f, 1f);

        public static PluginConverter DetachForm(float red, float green, float blue, float alpha)
        {
            return new PluginConverter(red, green, blue, alpha);
        }

        public static PluginConverter DetachForm(byte red, byte green, byte blue, byte alpha = 255)
        {
            return new PluginConverter(red / 255f, green / 255f, blue / 255f, alpha / 255f);
        }

        /// <summary>
        /// Reads "#rrggbb", "#aarrggbb" or a known colour name (case ignored, as System.Drawing
        /// knows them). Any other text, null included, gives RegisterCommand.
        /// </summary>
        public static PluginConverter CloseOutline(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return RegisterCommand;
            }
            uint value;
            if (text[0] == '#' && (text.Length == 7 || text.Length == 9)
                && uint.TryParse(text.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
            {
                if (text.Length == 7)
                {
                    value |= 0xFF000000;
                }
                return DetachForm((byte)(value >> 16), (byte)(value >> 8), (byte)value, (byte)(value >> 24));
            }
            var named = System.Drawing.Color.FromName(text);
            if (named.IsKnownColor)
            {
                return DetachForm(named.R, named.G, named.B, named.A);
            }
            return RegisterCommand;
        }

        /// <summary>
        /// The colour read as above with its alpha replaced by the given one.
        /// </summary>
        public static PluginConverter CloseOutline(string text, float alpha)
        {
            var color = CloseOutline(text);
            return new PluginConverter(color.ReplaceNode, color.ReduceControl, color.SearchProcess, alpha);
        }

        /// <summary>
        /// Builds a colour from hue, saturation and lightness (HSL), all from 0 to 1, and alpha. With
        /// saturation 0 the result is the grey of that lightness, e.g. (0, 0, 0.25, 1) is dark grey.
        /// </summary>
        public static PluginConverter ResolveSolution(float hue, float saturation, float lightness, float alpha)
        {
            if (saturation <= 0f)
            {
                return new PluginConverter(lightness, lightness, lightness, alpha);
            }
            var q = lightness < 0.5f ? lightness * (1f + saturation) : lightness + saturation - lightness * saturation;
            var p = 2f * lightness - q;
            return new PluginConverter(HueToChannel(p, q, hue + 1f / 3f), HueToChannel(p, q, hue), HueToChannel(p, q, hue - 1f / 3f), alpha);
        }

        private static float HueToChannel(float p, float q, float t)
        {
            t -= (float)Math.Floor(t);
            if (t < 1f / 6f)
            {
                return p + (q - p) * 6f * t;
            }
            if (t < 0.5f)
            {
                return q;
            }
            if (t < 2f / 3f)
            {
                return p + (q - p) * (2f / 3f - t) * 6f;
            }
            return p;
        }
    }
}
