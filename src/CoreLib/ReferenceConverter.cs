/*
 * Holds one assembly-wide static Func returning int, null until assigned.
 */
using System;

namespace CoreLib
{
    internal sealed class ReferenceConverter
    {
        internal static Func<int> reasonEnabled;
    }
}
