using System;

namespace CoreLib
{
    internal sealed class ActivityCollection
    {
        internal static IDisposable reasonEnabled;
    }
}
