/*
 * Holds one assembly-wide static Action, null until some code assigns it.
 */
using System;

namespace CoreLib
{
    internal sealed class OptionsQueue
    {
        internal static Action reasonEnabled;
    }
}
