/*
 * Holds one assembly-wide static ExpandoObject, null until some code assigns it.
 */
using System.Dynamic;

namespace CoreLib
{
    internal sealed class SolutionInvoker
    {
        internal static ExpandoObject reasonEnabled;
    }
}
