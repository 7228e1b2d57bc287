/*
 * Holds one static dictionary from int keys to OptionsEditor values, shared assembly-wide.
 */
using System.Collections.Generic;

namespace CoreLib
{
    internal sealed class PageResolver
    {
        internal static Dictionary<int, OptionsEditor> reasonEnabled;
    }
}
