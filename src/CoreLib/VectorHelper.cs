/*
 * Holds one assembly-wide static Type, null until some code assigns it.
 */
using System;
using System.Runtime.CompilerServices;

namespace CoreLib
{
    internal sealed class VectorHelper
    {
        internal static Type reasonEnabled;
    }
}
