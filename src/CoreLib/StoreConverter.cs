/*
 * Holds one assembly-wide static IHostEvents, null until some code assigns it.
 */
using Seldevel.Controller;

namespace CoreLib
{
    internal sealed class StoreConverter
    {
        internal static IHostEvents reasonEnabled;
    }
}
