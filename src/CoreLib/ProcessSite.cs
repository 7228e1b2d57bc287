/*
 * Holds one assembly-wide static BuilderEventArgs, null until some code assigns it.
 */
using Seldevel.Settings;

namespace CoreLib
{
    internal sealed class ProcessSite
    {
        internal static BuilderEventArgs reasonEnabled;
    }
}
