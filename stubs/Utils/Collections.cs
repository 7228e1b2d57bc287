// Replaces part of the maker's Utils library: array append and rounding helpers that callers use as
// extension methods (LAN discovery's protocol lists and latencies).
using System;

namespace Utils
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// A new array holding the items of the array followed by the item.
        /// </summary>
        public static T[] ShowIcon<T>(this T[] items, T item)
        {
            T[] result = new T[(items?.Length ?? 0) + 1];
            items?.CopyTo(result, 0);
            result[result.Length - 1] = item;
            return result;
        }
    }

    public static class NumberExtensions
    {
        /// <summary>
        /// The value rounded to the given number of decimal places.
        /// </summary>
        public static double RegisterCommand(this double value, int digits)
        {
            return Math.Round(value, digits);
        }
    }
}
