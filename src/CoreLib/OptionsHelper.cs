/*
 * Holds one static List of PageManager shared across the assembly.
 */
using System.Collections.Generic;

namespace CoreLib
{
    internal sealed class OptionsHelper
    {
        internal static List<PageManager> reasonEnabled;
    }
}
