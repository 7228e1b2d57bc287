using System;
using System.Collections;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Seldevel.Settings
{
    public abstract partial class SettingsBase
    {
        /// <summary>
        /// A value is written as a JSON array when it is an IList; a null value is not a list.
        /// </summary>
        private static bool IsList(Type type, object value)
        {
            return value is IList;
        }
    }

    internal static class BitArrayJson
    {
        /// <summary>
        /// Writes the bits as one string of '0' and '1', first bit first, under "Bits".
        /// </summary>
        public static JObject ToJObject(this BitArray bits)
        {
            var text = new StringBuilder(bits.Length);
            foreach (bool bit in bits)
            {
                text.Append(bit ? '1' : '0');
            }
            return new JObject { ["Bits"] = text.ToString() };
        }
    }
}
