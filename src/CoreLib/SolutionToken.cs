/*
 * Holds one static array of string-returning Func callbacks, null until assigned.
 */
using System;

namespace CoreLib
{
    internal sealed class SolutionToken
    {
        internal static Func<string>[] reasonEnabled;
    }
}
