/*
 * Holds one assembly-wide static string sequence, null until some code assigns it.
 */
using System.Collections.Generic;

namespace CoreLib
{
    internal sealed class ProjectFactory
    {
        internal static IEnumerable<string> reasonEnabled;
    }
}
