/*
 * Holds one assembly-wide static Action of Exception, null until assigned.
 */
using System;

namespace CoreLib
{
    internal sealed class TextFileLayout
    {
        internal static Action<Exception> reasonEnabled;
    }
}
