/*
 * Holds one static string-to-string dictionary shared across the assembly.
 */
using System.Collections.Generic;

namespace CoreLib
{
    internal sealed class TextFileSettings
    {
        internal static Dictionary<string, string> reasonEnabled;
    }
}
