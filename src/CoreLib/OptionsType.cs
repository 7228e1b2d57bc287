/*
 * Holds one assembly-wide static IRouteHostStat, null until some code assigns it.
 */
using Seldevel.Model;

namespace CoreLib
{
    internal sealed class OptionsType
    {
        internal static IRouteHostStat reasonEnabled;
    }
}
