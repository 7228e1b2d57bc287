/*
 * Holds one assembly-wide static BuilderLayout, null until some code assigns it.
 */
using Utils;

namespace CoreLib
{
    internal sealed class QueueOptions
    {
        internal static BuilderLayout reasonEnabled;
    }
}
