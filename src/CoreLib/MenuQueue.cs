/*
 * Holds one assembly-wide static Uri, null until some code assigns it.
 */
using System;

namespace CoreLib
{
    internal sealed class MenuQueue
    {
        internal static Uri reasonEnabled;
    }
}
