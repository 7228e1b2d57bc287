using System;

namespace CoreLib
{
    internal sealed class EmulatorList
    {
        internal static IFormatProvider reasonEnabled;
    }
}
