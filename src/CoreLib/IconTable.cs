using System;

namespace CoreLib
{
    internal sealed class IconTable
    {
        internal static Single[] reasonEnabled;
    }
}
