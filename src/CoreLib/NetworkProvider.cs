/*
 * Holds one assembly-wide static Exception, null until some code assigns it.
 */
using System;

namespace CoreLib
{
    internal sealed class NetworkProvider
    {
        internal static Exception reasonEnabled;
    }
}
